/*
 * Small file helpers that log and hide failures: a FileInfo lookup, a last-write time and an MD5
 * hash of a file's contents.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace DraroVia
{
	public static class FileExtensions
	{
		public static FileInfo GetFileInfo(string path)
		{
			try
			{
				return new FileInfo(path);
			}
			catch (Exception e)
			{
				Logger.Error($"Failed to get FileInfo, path=[{path}]", e);
				return null;
			}
		}

		public static DateTime GetFileLastWriteTime(string path)
		{
			// DateTime.MinValue stands for "could not be read", a missing file included.
			var info = GetFileInfo(path);
			return info != null && info.Exists ? info.LastWriteTime : DateTime.MinValue;
		}

		public static string GetFileMD5(this string path)
		{
			try
			{
				using (var md5 = MD5.Create())
				{
					using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					{
						// Gives lowercase hex pairs joined by hyphens, such as "ab-12-…", and
						// failure returns an empty string. FileShare.ReadWrite lets the hash be
						// read while another process has the file open for writing.
						return BitConverter.ToString(md5.ComputeHash(stream)).ToLowerInvariant();
					}
				}
			}
			catch (Exception e)
			{
				Logger.Error($"Failed to calculate MD5 on file=[{path}]", e);
				return "";
			}
		}
	}
}
