/*
 * XML serialization and deserialization helpers built on XmlSerializer, with DefaultEncoding used
 * wherever a null encoding is passed. File output is indented with four spaces and CRLF line
 * breaks; string output uses default writer settings.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Serialization;

namespace DraroVia.Xml
{
    public static class Helper
    {

        /// <summary>
        /// The fallback for every method here; changing it affects all later calls that pass no
        /// encoding.
        /// </summary>
        public static Encoding DefaultEncoding { get; set; } = Encoding.UTF8;


        static void XmlSerializeInternal(Stream stream, object obj, Encoding encoding)
        {
            // A null object fails before any serializer is built.
            if (obj == null)
                throw new ArgumentException("Input object");

            XmlSerializer xml = new XmlSerializer(obj.GetType());
            XmlWriterSettings xmlSettings = new XmlWriterSettings()
            {
                Indent = true,
                NewLineChars = "\r\n",
                Encoding = encoding ?? DefaultEncoding,
                IndentChars = "    "
            };
           
            using (var writer = XmlWriter.Create(stream, xmlSettings))
            {
                xml.Serialize(writer, obj);
                writer.Close();
            }
        }

        static void XmlSerializeInternal2(Stream stream, object obj, Encoding encoding)
        {
            if (obj == null)
                throw new ArgumentException("Input object");

            XmlSerializer xml = new XmlSerializer(obj.GetType());

            using (var writer = XmlWriter.Create(stream))
            {
                xml.Serialize(writer, obj);
                writer.Close();
            }
        }

        public static string XmlSerialize(object obj, Encoding encoding)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The string is produced by writing into memory and then decoding those bytes with
                // the given encoding or DefaultEncoding.
                XmlSerializeInternal2(stream, obj, encoding);
                // Rewinds to the start, because writing left the position at the end and the
                // reader would otherwise see nothing.
                stream.Position = 0L;
                using (StreamReader reader = new StreamReader(stream, encoding ?? DefaultEncoding))
                {
                    return reader.ReadToEnd();
                }
            }
        }



        public static void XmlSerializeToFile(object obj, string path, Encoding encoding = null)
        {
            // FileMode.Create replaces the contents of an existing file.
            using (FileStream stream = new FileStream(path, FileMode.Create, FileAccess.Write))
            {
                XmlSerializeInternal(stream, obj, encoding);
            }
        }

        public static T XmlDeserialize<T>(string xmlContent, Encoding encoding = null)
        {
            encoding = encoding ?? DefaultEncoding;

            XmlSerializer xml = new XmlSerializer(typeof(T));
            // The text is encoded and decoded with the same encoding, so the serializer reads back
            // the original characters.
            using (var stream = new MemoryStream(encoding.GetBytes(xmlContent)))
            {
                using (var reader = new StreamReader(stream, encoding))
                {
                    return (T)xml.Deserialize(reader);
                }
            }
        }

        public static T XmlDeserializeFromFile<T>(string path, Encoding encoding = null)
        {
            encoding = encoding ?? DefaultEncoding;

            // A missing file returns default(T), which is null for reference types, instead of
            // throwing; malformed content still throws from XmlSerializer.
            if (!File.Exists(path))
                return default(T);

            return XmlDeserialize<T>(File.ReadAllText(path, encoding), encoding);
        }
    }
}
