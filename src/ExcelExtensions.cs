/*
 * Reads .xlsx workbooks through EPPlus into plain object[,] grids or System.Data tables, and most
 * public entry points report failure with a false or null result rather than an exception. Each
 * grid loader opens its own ExcelPackage from a path and an optional password, then hands each
 * worksheet to _LoadWorksheet, which spreads merged-cell values and turns DBNull into null.
 * LoadExcelTables and LoadExcelWorkbook build a DataSet instead, from defined Excel tables through
 * LoadExcelTable or from whole sheets through LoadExcelWorksheet. Every package is disposed before
 * results are returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using OfficeOpenXml;
using OfficeOpenXml.Table;

namespace DraroVia
{
	public static class ExcelExtensions
	{
		public static bool LoadWorkbook(string path, out object[][,] data)
		{
			return LoadWorkbook(path, "", out data);
		}

		/// <summary>
		/// A blank or whitespace password opens the file without one. Any exception while opening
		/// or reading is swallowed: data becomes null and false is returned.
		/// </summary>
		public static bool LoadWorkbook(string path, string password, out object[][,] data)
		{
			try
			{
				var file = new FileInfo(path);

				using (var package = string.IsNullOrWhiteSpace(password) ? new ExcelPackage(file) : new ExcelPackage(file, password))
				{
					data = package.Workbook.Worksheets.Select(x => _LoadWorksheet(x)).ToArray();
				}

				return true;
			}
			catch (Exception)
			{
				data = null;
				return false;
			}
		}

		public static bool LoadWorksheets(string path, string[] sheets, out object[][,] data)
		{
			return LoadWorksheets(path, "", sheets, out data);
		}

		public static bool LoadWorksheets(string path, string[] sheets, out Dictionary<string, object[,]> data)
		{
			return LoadWorksheets(path, "", sheets, out data);
		}

		public static bool LoadWorksheets(string path, string password, string[] sheets, out object[][,] data)
		{
			try
			{
				var file = new FileInfo(path);

				using (var package = string.IsNullOrWhiteSpace(password) ? new ExcelPackage(file) : new ExcelPackage(file, password))
				{
					// A null or empty sheets array keeps every worksheet; otherwise names must
					// match exactly, case included, and results follow workbook order, not the
					// order of sheets.
					data = package.Workbook.Worksheets.Where(x => sheets == null || sheets.Length == 0 || sheets.Contains(x.Name)).Select(x => _LoadWorksheet(x))
							.ToArray();
				}

				return true;
			}
			catch (Exception)
			{
				data = null;
				return false;
			}
		}

		/// <summary>
		/// Unlike the array overload, names match ignoring case, and each entry is keyed by the
		/// name as the caller wrote it, in the caller's order; names with no matching sheet are
		/// skipped. On failure, data keeps whatever was added before the exception rather than
		/// becoming null.
		/// </summary>
		public static bool LoadWorksheets(string path, string password, string[] sheets, out Dictionary<string, object[,]> data)
		{
			data = new Dictionary<string, object[,]>();

			try
			{
				var file = new FileInfo(path);

				using (var package = string.IsNullOrWhiteSpace(password) ? new ExcelPackage(file) : new ExcelPackage(file, password))
				{
					if (sheets == null || !sheets.Any())
					{
						sheets = package.Workbook.Worksheets.Select(x => x.Name).ToArray();
					}

					foreach (var name in sheets)
					{
						var sheet = package.Workbook.Worksheets.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

						if (sheet != null)
						{
							var sheetData = _LoadWorksheet(sheet);

							if (sheetData != null)
							{
								// A name listed twice makes Add throw, so the call returns false.
								data.Add(name, sheetData);
							}
						}
					}
				}

				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static bool LoadWorksheet(string path, string sheet, out object[,] data)
		{
			return LoadWorksheet(path, "", sheet, out data);
		}

		public static bool LoadWorksheet(string path, string password, string sheet, out object[,] data)
		{
			try
			{
				var file = new FileInfo(path);

				using (var package = string.IsNullOrWhiteSpace(password) ? new ExcelPackage(file) : new ExcelPackage(file, password))
				{
					// Matching is exact; when no sheet has this name, s is null, _LoadWorksheet
					// throws on it and the catch returns false with data null.
					var s = package.Workbook.Worksheets.FirstOrDefault(x => x.Name == sheet);
					data = _LoadWorksheet(s);
				}

				return true;
			}
			catch (Exception)
			{
				data = null;
				return false;
			}
		}

		static object[][,] _Loadworksheets(ExcelPackage package, string[] sheets)
		{
			return sheets.Select(x => _Loadworksheet(package, x)).ToArray();
		}

		/// <summary>
		/// Unlike the public loaders, a missing sheet raises ArgumentException here instead of
		/// giving a false result.
		/// </summary>
		static object[,] _Loadworksheet(ExcelPackage package, string sheet)
		{
			var s = package.Workbook.Worksheets.FirstOrDefault(x => x.Name == sheet);

			if (s == null)
			{
				throw new ArgumentException($"Sheet=[{sheet}] doesn't exist");
			}

			return _LoadWorksheet(s);
		}

		static object[,] _LoadWorksheet(ExcelWorksheet sheet)
		{
			// A sheet with no used cells has no Dimension and gives an empty 0x0 grid.
			if (sheet.Dimension == null)
			{
				return new object[0, 0];
			}

			// Reading a multi-cell range gives a zero-based object[,] covering only the used
			// range, so sheet coordinates must be shifted by Dimension.Start. A single cell gives
			// its plain value, which is held in a 1x1 array.
			var used = sheet.Cells[sheet.Dimension.Address].Value;
			var arr = used as object[,] ?? new object[,] { { used } };

			var startAddr = sheet.Dimension.Start;

			// Each merged region holds its value only in its top-left cell; that value is copied
			// to every cell of the region so callers see it anywhere in the block. Example: with
			// the used range starting at B3 (row 3, column 2), a merge over C4:D5 reads arr[1,1]
			// and writes arr[1..2, 1..2].
			foreach (var addr in sheet.MergedCells)
			{
				var merged = new ExcelAddress(addr);

				var value = arr[merged.Start.Row - startAddr.Row, merged.Start.Column - startAddr.Column];

				for (int i = merged.Start.Row; i <= merged.End.Row; i++)
				{
					for (int j = merged.Start.Column; j <= merged.End.Column; j++)
					{
						arr[i - startAddr.Row, j - startAddr.Column] = value;
					}
				}
			}

			var rowCnt = arr.GetLowerBound(0);
			var rowMax = arr.GetUpperBound(0);

			var colCnt = arr.GetLowerBound(1);
			var colMax = arr.GetUpperBound(1);

			for (int i = rowCnt; i <= rowMax; i++)
			{
				for (int j = colCnt; j <= colMax; j++)
				{
					// Empty cells may come back as DBNull; converting them keeps null as the
					// single empty marker in the result.
					if (arr[i, j] == DBNull.Value)
					{
						arr[i, j] = null;
					}
				}
			}

			return arr;
		}

		/// <summary>
		/// Builds a DataTable named after the Excel table, with one object-typed column per table
		/// column, treating the first row of the table's address as the header. Rows whose cells
		/// are all null are dropped. Any exception gives false with dTable null.
		/// </summary>
		public static bool LoadExcelTable(ExcelTable eTable, out DataTable dTable)
		{
			try
			{
				var table = new DataTable(eTable.Name);

				table.BeginInit();
				table.Columns.AddRange(eTable.Columns.Select(x => new DataColumn(x.Name, typeof(object))).ToArray());
				table.EndInit();

				table.BeginLoadData();
				var datas = (object[,])eTable.WorkSheet.Cells[eTable.Address.ToString()].Value;

				var startRow = eTable.Address.Start.Row + 1; // exclude header
				var endRow = eTable.Address.End.Row;
				var startColumn = eTable.Address.Start.Column;
				var endColumn = eTable.Address.End.Column;

				for (int i = startRow; i <= endRow; i++)
				{
					var isEmptyRow = true;

					for (int j = startColumn; j <= endColumn; j++)
					{
						// datas is indexed from the table's top-left cell, so the header is row 0
						// and data starts at row 1. Example: a table over B2:D5 reads sheet rows 3
						// to 5 as datas rows 1 to 3.
						if (datas[i - eTable.Address.Start.Row, j - startColumn] != null)
						{
							isEmptyRow = false;
							break;
						}
					}

					if (!isEmptyRow)
					{
						var row = table.NewRow();

						foreach (var column in eTable.Columns)
						{
							// column.Position is used directly as the column index within datas,
							// that is, as the offset from the table's first column.
							row[column.Name] = datas[i - eTable.Address.Start.Row, column.Position];
						}

						table.Rows.Add(row);
					}
				}

				table.EndLoadData();

				dTable = table;

				return true;
			}
			catch (Exception)
			{
				dTable = null;
				return false;
			}
		}

		/// <summary>
		/// Only the .xlsx extension, checked ignoring case, is accepted. Tables that fail in
		/// LoadExcelTable are left out without a log entry, so the DataSet may hold fewer tables
		/// than the workbook has. Exceptions while opening the package are not caught here.
		/// </summary>
		public static bool LoadExcelTables(string path, out DataSet set)
		{
			if (string.IsNullOrWhiteSpace(path))
			{
				Logger.Error("[Excel] Failed to read file from empty path");
				set = null;
				return false;
			}

			if (!File.Exists(path))
			{
				Logger.Error($"[Excel] Failed to read file from path=[{path}], the file doesn't exist");
				set = null;
				return false;
			}

			var extendName = Path.GetExtension(path);

			if (!".xlsx".Equals(extendName, StringComparison.OrdinalIgnoreCase))
			{
				Logger.Error($"[Excel] Failed to read state file from path=[{path}], the file is not xlsx");
				set = null;
				return false;
			}

			set = new DataSet();
			set.BeginInit();

			using (var package = new ExcelPackage(new FileInfo(path)))
			{
				var eTables = package.Workbook.Worksheets.SelectMany(x => x.Tables);

				foreach (var eTable in eTables)
				{
					if (LoadExcelTable(eTable, out var table))
					{
						set.Tables.Add(table);
					}
				}
			}

			set.EndInit();

			return true;
		}

		/// <summary>
		/// Loads each chosen sheet as a DataTable through LoadExcelWorksheet and returns null on a
		/// bad extension, a missing file or any exception. The extension is trimmed and lowercased
		/// before the check; the sheet filter matches names exactly, and null or empty sheetNames
		/// loads every sheet.
		/// </summary>
		public static DataSet LoadExcelWorkbook(string path, params string[] sheetNames)
		{
			Logger.Info($"[Excel] Will process excel file, path=[{path}], sheets=[{sheetNames}]");

			var extendName = Path.GetExtension(path)?.Trim().ToLower();

			if ((extendName != ".xlsx") && (extendName != ".xls"))
			{
				Logger.Error("[Excel] input path is not pointing a excel file, path=[" + path + "]");
				return null;
			}

			if (!File.Exists(path))
			{
				Logger.Error("[Excel] input path is not pointing existing file, path=[" + path + "]");
				return null;
			}

			var fileInfo = new FileInfo(path);
			var workbook = new DataSet(path);

			try
			{
				using (var excelPackage = new ExcelPackage(fileInfo))
				{
					Logger.Info($"[Excel] Found sheets=[{excelPackage.Workbook.Worksheets.Select(x => x.Name)}]");

					foreach (var sheet in excelPackage.Workbook.Worksheets)
					{
						if ((sheetNames != null) && sheetNames.Any() && !sheetNames.Contains(sheet.Name))
						{
							Logger.Info($"[Excel] ignore sheet=[{sheet.Name}]");
						}
						else
						{
							Logger.Info($"[Excel] Will load sheet=[{sheet.Name}]");

							var table = LoadExcelWorksheet(sheet);

							Logger.Info($"[Excel] Loaded sheet=[{sheet.Name}]");

							if (table == null)
							{
								Logger.Info($"[Excel] Nothing found, add empty data instead, sheet=[{sheet.Name}]");
								workbook.Tables.Add(new DataTable(sheet.Name));
							}
							else
							{
								workbook.Tables.Add(table);
							}
						}
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("[Excel] Loading file except=[" + ex.Message + "]");

				// A file that can't be opened, such as an old binary .xls, or a sheet that fails
				// part way gives null, as the other failures do.
				return null;
			}

			Logger.Info("[Excel] Excel loading process done");

			return workbook;
		}

		/// <summary>
		/// Columns are named "0", "1" and so on by position within the used range, not by header
		/// text, and every row of the range, a header row included, becomes a data row unless all
		/// its cells are null. Errors part way are logged and the partly filled table is returned.
		/// </summary>
		static DataTable LoadExcelWorksheet(ExcelWorksheet sheet)
		{
			var table = new DataTable(sheet.Name);

			table.BeginLoadData();

			if (sheet.Dimension != null)
			{
				for (var i = 0; i < sheet.Dimension.Columns; i++)
				{
					var column = new DataColumn(i.ToString(), typeof(object));
					table.Columns.Add(column);
				}

				try
				{
					// A single-cell range gives a plain value rather than object[,], so it is
					// written directly as the only row.
					if ((sheet.Dimension.Rows == 1) && (sheet.Dimension.Columns == 1))
					{
						var tableRow = table.NewRow();

						tableRow[0] = sheet.Cells[sheet.Dimension.Address].Value;

						table.Rows.Add(tableRow);
					}
					else
					{
						var startAddr = sheet.Dimension.Start;

						var data = sheet.Cells[sheet.Dimension.Address].Value as object[,];

						// Same merged-cell spreading as _LoadWorksheet, with sheet coordinates
						// offset by the used range's start.
						foreach (var addr in sheet.MergedCells)
						{
							var merged = new ExcelAddress(addr);

							var value = data[merged.Start.Row - startAddr.Row, merged.Start.Column - startAddr.Column];

							for (int i = merged.Start.Row; i <= merged.End.Row; i++)
							{
								for (int j = merged.Start.Column; j <= merged.End.Column; j++)
								{
									data[i - startAddr.Row, j - startAddr.Column] = value;
								}
							}
						}

						for (int i = 0; i < sheet.Dimension.Rows; i++)
						{
							var isEmptyRow = true;

							for (int j = 0; j < sheet.Dimension.Columns; j++)
							{
								if (data[i, j] != null)
								{
									isEmptyRow = false;
									break;
								}
							}

							if (!isEmptyRow)
							{
								var row = table.NewRow();

								row.BeginEdit();

								for (int j = 0; j < sheet.Dimension.Columns; j++)
								{
									row[j] = data[i, j];
								}

								row.EndEdit();

								table.Rows.Add(row);
							}
						}
					}
				}
				catch (Exception ex)
				{
					Logger.Error("[Excel] Loading sheet except=[" + ex.Message + "]");
				}
			}

			table.EndLoadData();

			return table;
		}
	}
}
