// Stand-in for NanoJpeg (a small managed JPEG decoder): Image(bytes, flip) decodes a JPEG into Width, Height,
// ChannelCount (1 grey or 3 RGB) and Data (8-bit samples row by row, rows bottom-up when flip), handing the
// decoding on to NuGet StbImageSharp. Throws on data that is not a decodable JPEG.
using System;
using StbImageSharp;

namespace NanoJpeg
{
    public class Image
    {
        public int Width { get; }
        public int Height { get; }
        public int ChannelCount { get; }
        public byte[] Data { get; }

        public Image(byte[] bytes, bool flip)
        {
            if (bytes.Length < 2 || bytes[0] != 0xFF || bytes[1] != 0xD8)
                throw new FormatException("Not a JPEG file");
            var result = ImageResult.FromMemory(bytes, ColorComponents.Default);
            Width = result.Width;
            Height = result.Height;
            ChannelCount = (int)result.Comp;
            Data = result.Data;
            if (!flip)
                return;
            int stride = Width * ChannelCount;
            var row = new byte[stride];
            for (int top = 0, bottom = Height - 1; top < bottom; top++, bottom--)
            {
                Buffer.BlockCopy(Data, top * stride, row, 0, stride);
                Buffer.BlockCopy(Data, bottom * stride, Data, top * stride, stride);
                Buffer.BlockCopy(row, 0, Data, bottom * stride, stride);
            }
        }
    }
}
