// Stand-in for KtxUnity (the KTX2 / Basis Universal texture loader for Unity): KtxTexture, ManagedNativeArray,
// TextureResult and ErrorCode as TextureDecoder uses them. Reads a KTX2 file's header and mip level 0 of the
// uncompressed RGBA8 formats (VK_FORMAT_R8G8B8A8_UNORM / _SRGB) into a Texture2D; anything else gets an error code.
using System;
using System.Threading.Tasks;
using Unity.Collections;
using UnityEngine;

namespace KtxUnity
{
    public enum ErrorCode
    {
        Success,
        UnsupportedVersion,
        UnsupportedFormat,
        LoadingFailed,
    }

    public class TextureResult
    {
        public Texture2D texture;
        public ErrorCode errorCode;
    }

    public sealed class ManagedNativeArray : IDisposable
    {
        public NativeArray<byte> nativeArray { get; }

        public ManagedNativeArray(byte[] array) => nativeArray = new NativeArray<byte>(array, Allocator.Persistent);

        public void Dispose() => nativeArray.Dispose();
    }

    public class KtxTexture : IDisposable
    {
        static readonly byte[] Identifier = { 0xAB, 0x4B, 0x54, 0x58, 0x20, 0x32, 0x30, 0xBB, 0x0D, 0x0A, 0x1A, 0x0A };
        const uint VkFormatR8G8B8A8Unorm = 37, VkFormatR8G8B8A8Srgb = 43;

        public Task<TextureResult> LoadFromBytes(NativeArray<byte> data, bool linear = false)
        {
            var bytes = data.ToArray();
            var result = new TextureResult();
            // Header: identifier, 9 uint32 (vkFormat at 12, width 20, height 24, supercompression 44), index to 80,
            // then per level uint64 byteOffset, byteLength, uncompressedByteLength (level 0 first).
            if (bytes.Length < 104 || !bytes.AsSpan(0, 12).SequenceEqual(Identifier))
            {
                result.errorCode = ErrorCode.UnsupportedVersion;
                return Task.FromResult(result);
            }

            uint format = BitConverter.ToUInt32(bytes, 12);
            int width = BitConverter.ToInt32(bytes, 20), height = BitConverter.ToInt32(bytes, 24);
            long offset = BitConverter.ToInt64(bytes, 80), length = BitConverter.ToInt64(bytes, 88);
            if ((format != VkFormatR8G8B8A8Unorm && format != VkFormatR8G8B8A8Srgb) || BitConverter.ToUInt32(bytes, 44) != 0)
                result.errorCode = ErrorCode.UnsupportedFormat;
            else if (length != 4L * width * height || offset < 0 || offset + length > bytes.Length)
                result.errorCode = ErrorCode.LoadingFailed;
            else
            {
                result.texture = new Texture2D(width, height, TextureFormat.RGBA32, false, linear);
                result.texture.SetPixelData(bytes.AsSpan((int)offset, (int)length).ToArray(), 0);
                result.texture.Apply(false, true);
            }

            return Task.FromResult(result);
        }

        public void Dispose()
        {
        }
    }
}
