/*
 * Gzip helpers for files and byte arrays, plus XML serialization helpers. The file methods report
 * failure by returning null instead of throwing: Compress writes a ".gz" file beside the source,
 * and Decompress writes the unpacked data to the same path without its last extension. The
 * byte-array methods work entirely in memory and let exceptions reach the caller. GenerateXML and
 * Deserializer convert an object to and from XML with XmlSerializer, and GenerateXML declares
 * UTF-8 in the XML header through Utf8StringWriter.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Xml.Serialization;

namespace sollaVel.Utils
{
    public class CompressFile
    {
        /// <summary>
        /// Returns the path of the new file, for example report.xml.gz for report.xml. It returns
        /// null when the source is hidden, already ends in ".gz", or any I/O step fails.
        /// File.Create overwrites an existing file of the same name.
        /// </summary>
        public static string Compress(FileInfo fi)
        {
            try
            {
                using (FileStream inFile = fi.OpenRead())
                {
                    // The hidden test reads the file's current attributes from disk rather than
                    // from the FileInfo snapshot.
                    if (((File.GetAttributes(fi.FullName) &
                        FileAttributes.Hidden) != FileAttributes.Hidden) &
                        fi.Extension != ".gz")
                    {
                        using (FileStream outFile =
                                    File.Create(fi.FullName + ".gz"))
                        {
                            using (GZipStream Compress =
                                new GZipStream(outFile,
                                CompressionMode.Compress))
                            {
                                // Copies in 4096-byte chunks until Read returns 0 at end of file.
                                byte[] buffer = new byte[4096];
                                int numRead;
                                while ((numRead = inFile.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    Compress.Write(buffer, 0, numRead);
                                }
                                return outFile.Name;
                            }
                        }
                    }

                    else
                    {
                        return null;
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Removes the last extension to form the output path, so data.xml.gz becomes data.xml, and
        /// an existing file there is overwritten. Returns null on any failure, including input that
        /// is not gzip.
        /// </summary>
        public static string Decompress(FileInfo fi)
        {
            try
            {
                using (FileStream InFile = fi.OpenRead())
                {
                    string CurFile = fi.FullName;
                    string OutPath = CurFile.Remove(CurFile.Length - fi.Extension.Length);
                    // Decompressed in memory first, so a file that is not gzip leaves the target as it was.
                    using (MemoryStream OutFile = new MemoryStream())
                    {
                        using (GZipStream Decompress = new GZipStream(InFile, CompressionMode.Decompress))
                        {
                            byte[] buffer = new byte[4096];
                            int numRead;

                            while ((numRead = Decompress.Read(buffer, 0, buffer.Length)) != 0)
                            {
                                OutFile.Write(buffer, 0, numRead);
                            }

                            File.WriteAllBytes(OutPath, OutFile.ToArray());
                            return OutPath;
                        }
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// Parses XML text into T. If parsing fails and T is a reference type, the catch block
        /// yields null.
        /// </summary>
        public static T Deserializer<T>(string inputString)
        {
            try
            {
                var serializer = new XmlSerializer(typeof(T));
                using (TextReader reader = new StringReader(inputString))
                {
                    return (T)serializer.Deserialize(reader);
                }
            }
            catch (Exception)
            {
                return (T)Convert.ChangeType(null, typeof(T));
            }
        }

        /// <summary>
        /// Closing the GZipStream before ToArray flushes the gzip footer into outputStream. The
        /// close also closes the MemoryStream, but ToArray still works on a closed MemoryStream.
        /// </summary>
        public static byte[] Compressbyte(byte[] data)
        {
            using (var outputStream = new MemoryStream())
            {
                using (var compressionStream = new GZipStream(outputStream, CompressionMode.Compress))
                {
                    compressionStream.Write(data, 0, data.Length);
                    compressionStream.Close();
                    return outputStream.ToArray();
                }
            }
        }

        /// <summary>
        /// Reverses Compressbyte. Data that is not gzip makes CopyTo throw, and the exception
        /// reaches the caller.
        /// </summary>
        public static byte[] Decompressbyte(byte[] data)
        {
            using (var inputStream = new MemoryStream(data))
            using (var compressionStream = new GZipStream(inputStream, CompressionMode.Decompress))
            using (var outputStream = new MemoryStream())
            {
                compressionStream.CopyTo(outputStream);
                return outputStream.ToArray();
            }
        }
        /// <summary>
        /// Serializes with the runtime type of o, so a derived object gets its own element names.
        /// On failure, including a null o (GetType throws), the message goes to the console and an
        /// empty string is returned.
        /// </summary>
        public static string GenerateXML(object o)
        {
            string StringOutput = "";
            try
            {
                XmlSerializer serializer = new XmlSerializer(o.GetType());
                using (Utf8StringWriter sww = new Utf8StringWriter())
                {
                    serializer.Serialize(sww, o);
                    StringOutput = sww.ToString();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.Message);
            }
            return StringOutput;
        }
        /// <summary>
        /// StringWriter reports UTF-16 by default, and XmlSerializer writes that encoding into the
        /// XML declaration. Overriding Encoding makes the declaration say utf-8, while the output
        /// is still held as a .NET string.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }
    }
}
