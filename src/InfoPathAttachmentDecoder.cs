using System;
using System.IO;
using System.Text;

namespace IP_WSS_Mapper
{
    /// <summary>
    /// Decodes the base64 value of an InfoPath file attachment field: a header of six little-endian
    /// integers (id, header size, version, reserved, file size, name length), the file name in
    /// UTF-16 ending in NUL, then the file's bytes.
    /// </summary>
    public class InfoPathAttachmentDecoder
    {
        private readonly string fileName;
        private readonly byte[] fileData;

        public InfoPathAttachmentDecoder(string base64)
        {
            using (var reader = new BinaryReader(new MemoryStream(Convert.FromBase64String(base64))))
            {
                reader.ReadBytes(16);
                int fileSize = reader.ReadInt32();
                int nameLength = reader.ReadInt32();
                fileName = Encoding.Unicode.GetString(reader.ReadBytes(nameLength * 2)).TrimEnd('\0');
                fileData = reader.ReadBytes(fileSize);
            }
        }

        /// <summary>
        /// Writes the file under its own name into the folder and returns its full path.
        /// </summary>
        public string SaveAttachment(string folder)
        {
            string path = Path.Combine(folder, fileName);
            File.WriteAllBytes(path, fileData);
            return path;
        }
    }
}
