using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip;

namespace AvUpdate
{
    /// <summary>
    /// A definition (.adb) or patch file: a 4-byte header length, a header holding the original file
    /// name and the version, then the content with every byte XORed with a constant.
    /// </summary>
    public class DefinitionFile
    {
        private const byte Key = 0x5A;
        private const int MaxHeaderLength = 1024;

        private readonly string _path;

        public DefinitionFile(string folder, string fileName) : this(Path.Combine(folder, fileName))
        {
        }

        public DefinitionFile(string path)
        {
            _path = path;
            try
            {
                using (var stream = File.OpenRead(path))
                    ReadHeader(stream);
            }
            catch (Exception)
            {
                OriginalFileName = null;
            }
        }

        /// <summary>The name of the decoded content; null when the file is no definition file.</summary>
        public string OriginalFileName { get; private set; }

        public int LocalVersion { get; private set; }

        /// <summary>Writes the decoded content beside this file under its original name and returns its path; null on failure.</summary>
        public string UnxorFile()
        {
            if (OriginalFileName == null)
                return null;
            try
            {
                var target = Path.Combine(Path.GetDirectoryName(_path), OriginalFileName);
                File.WriteAllBytes(target, ReadContent());
                return target;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Writes this file again from the patched content beside it, with the patch's version. A zipped
        /// content takes each entry from the file of the same name; any other content is the file of
        /// the original name.
        /// </summary>
        public void Repack(DefinitionFile patch)
        {
            var folder = Path.GetDirectoryName(_path);
            var content = ReadContent();
            byte[] packed;

            if (content.Length > 1 && content[0] == 'P' && content[1] == 'K')
            {
                using (var output = new MemoryStream())
                {
                    using (var zipIn = new ZipInputStream(new MemoryStream(content)))
                    using (var zipOut = new ZipOutputStream(output))
                    {
                        ZipEntry entry;
                        while ((entry = zipIn.GetNextEntry()) != null)
                        {
                            var patched = Path.Combine(folder, entry.Name);
                            zipOut.PutNextEntry(new ZipEntry(entry.Name));
                            if (File.Exists(patched))
                            {
                                var bytes = File.ReadAllBytes(patched);
                                zipOut.Write(bytes, 0, bytes.Length);
                            }
                            else
                            {
                                zipIn.CopyTo(zipOut);
                            }
                        }
                    }
                    packed = output.ToArray();
                }
            }
            else
            {
                packed = File.ReadAllBytes(Path.Combine(folder, OriginalFileName));
            }

            Write(_path, OriginalFileName, patch.LocalVersion, packed);
            LocalVersion = patch.LocalVersion;
        }

        private void ReadHeader(Stream stream)
        {
            var reader = new BinaryReader(stream, Encoding.UTF8);
            var length = reader.ReadInt32();
            if (length <= 0 || length > MaxHeaderLength)
                return;

            var name = reader.ReadString();
            var version = reader.ReadInt32();
            if (stream.Position != 4 + length || name.Length == 0 || name != Path.GetFileName(name))
                return;

            OriginalFileName = name;
            LocalVersion = version;
        }

        private byte[] ReadContent()
        {
            var bytes = File.ReadAllBytes(_path);
            var start = 4 + BitConverter.ToInt32(bytes, 0);
            var content = new byte[bytes.Length - start];
            for (var i = 0; i < content.Length; i++)
                content[i] = (byte)(bytes[start + i] ^ Key);
            return content;
        }

        private static void Write(string path, string originalFileName, int version, byte[] content)
        {
            using (var header = new MemoryStream())
            {
                using (var writer = new BinaryWriter(header, Encoding.UTF8, true))
                {
                    writer.Write(originalFileName);
                    writer.Write(version);
                }

                using (var stream = File.Create(path))
                {
                    stream.Write(BitConverter.GetBytes((int)header.Length), 0, 4);
                    header.WriteTo(stream);
                    for (var i = 0; i < content.Length; i++)
                        content[i] ^= Key;
                    stream.Write(content, 0, content.Length);
                }
            }
        }
    }
}
