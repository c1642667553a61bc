using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using App.Meshes;

namespace App.Materials
{
    /// <summary>
    /// Reads the model container (little-endian): "XRGC" | int32 version | int64 directory offset | int64 directory size |
    /// uint16 n + UTF-8 key; the directory: int32 count, then per block uint16 n + UTF-8 label, int64 offset, int64 length,
    /// uint32 CRC-32, byte flags (bit 0: gzip).
    /// </summary>
    internal static class ContainerReader
    {
        private const string Magic = "XRGC";
        private const int Version = 1;

        public static ResourceEntry ReadHeader(byte[] data)
        {
            using (var reader = new BinaryReader(new MemoryStream(data)))
            {
                // Magic and version are checked before anything else is read, so any other file
                // fails with InvalidDataException.
                if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != Magic || reader.ReadInt32() != Version)
                    throw new InvalidDataException("Not a model container of version " + Version);

                var entry = new ResourceEntry { Offset = reader.ReadInt64(), Size = reader.ReadInt64() };
                int keyLength = reader.ReadUInt16();
                // A zero key length leaves Key unset.
                if (keyLength > 0)
                    entry.Key = Encoding.UTF8.GetString(reader.ReadBytes(keyLength));
                return entry;
            }
        }

        public static async Task<List<BlockInfo>> ReadBlocksAsync(ResourceEntry header, Stream stream, CancellationToken ct)
        {
            var directory = new byte[header.Size];
            // The directory is read whole from header.Offset before any of it is parsed.
            stream.Position = header.Offset;
            await ModelLoader.ReadExactAsync(stream, directory, 0, directory.Length, ct);

            using (var reader = new BinaryReader(new MemoryStream(directory)))
            {
                int count = reader.ReadInt32();
                var blocks = new List<BlockInfo>(count);
                for (int i = 0; i < count; i++)
                {
                    string label = Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadUInt16()));
                    // C# evaluates arguments left to right, so after the label the reads follow
                    // file order: two int64, the uint32, then the flags byte.
                    blocks.Add(new BlockInfo(reader.ReadInt64(), reader.ReadInt64(), label, reader.ReadUInt32(), (reader.ReadByte() & 1) != 0));
                }
                return blocks;
            }
        }
    }
}
