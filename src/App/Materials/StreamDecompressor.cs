/*
 * Inflates gzip data in one of two ways: from a byte array into a new array, or as a decompressing
 * stream wrapped around another stream.
 */
using System.IO;
using System.IO.Compression;

namespace App.Materials
{
    /// <summary>
    /// Inflates gzip-compressed container blocks.
    /// </summary>
    internal static class StreamDecompressor
    {
        public static byte[] Decompress(byte[] data)
        {
            using (var output = new MemoryStream())
            {
                // The gzip stream is disposed before ToArray, after all inflated bytes have been
                // copied out, and disposing it also closes the inner memory stream.
                using (var gzip = Decompress(new MemoryStream(data)))
                    gzip.CopyTo(output);
                return output.ToArray();
            }
        }

        public static Stream Decompress(Stream stream) => new GZipStream(stream, CompressionMode.Decompress);
    }
}
