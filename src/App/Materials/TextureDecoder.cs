/*
 * Turns encoded image bytes into Unity textures or raw pixel buffers. KTX data goes through
 * KtxUnity straight to a Texture2D. JPEG data is decoded by NanoJpeg on a background thread into a
 * DecodedImage, and ToTexture then uploads that as an uncompressed texture. MergeAlphaAsync joins
 * a colour JPEG and a separate alpha JPEG into one RGBA buffer that can take the same ToTexture
 * path.
 */
using System;
using System.Threading.Tasks;
using KtxUnity;
using UnityEngine;

namespace App.Materials
{
    internal static class TextureDecoder
    {
        /// <summary>
        /// The channel count selects an uncompressed format, so a 3-channel 4x4 image becomes RGB24
        /// and expects 48 pixel bytes; counts outside 1 to 4 and a null image return null.
        /// </summary>
        public static Texture2D ToTexture(DecodedImage image, bool isLinear)
        {
            if (image == null)
            {
                return null;
            }

            TextureFormat format = TextureFormat.RGBA32;
            switch (image.channelCount)
            {
                case 1:
                    format = TextureFormat.R8;
                    break;
                case 2:
                    format = TextureFormat.RG16;
                    break;
                case 3:
                    format = TextureFormat.RGB24;
                    break;
                case 4:
                    format = TextureFormat.RGBA32;
                    break;
                default:
                    return null;
            }

            Texture2D tex = new Texture2D(image.width, image.height, format, false, isLinear);
            tex.SetPixelData(image.pixels, 0);
            // No mipmaps are built, and the CPU-side copy is released, so pixels cannot be read
            // back from the returned texture.
            tex.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return tex;
        }

        public async static Task<Texture2D> LoadTextureAsync(byte[] bytes, bool isLinear, int channelCount = 0)
        {
            var ktx = new KtxTexture();
            Texture2D tex = null;

            // The native copy of the bytes is disposed on every exit, including the error return.
            using (var nativeBytes = new ManagedNativeArray(bytes))
            {
                TextureResult result = null;

                try
                {
                    result = await ktx.LoadFromBytes(nativeBytes.nativeArray, isLinear);
                    // On a decoder error the code is logged and null is returned, and result stays
                    // set for the finally block.
                    if (result.errorCode != ErrorCode.Success)
                    {
                        Debug.LogError(result.errorCode);
                        return null;
                    }

                    tex = result.texture;
                    // Clearing result marks success for the finally block.
                    result = null;
                }
                finally
                {
                    // After an error code, an exception thrown by Dispose propagates. After
                    // success, or after LoadFromBytes itself threw, a Dispose failure is ignored,
                    // so the texture is still returned or the first exception is kept.
                    if (result != null)
                    {
                        ktx.Dispose();
                    }
                    else
                    {
                        try
                        {
                            ktx.Dispose();
                        }
                        catch
                        {
                        }
                    }
                }

                return tex;
            }
        }

        public async static Task<DecodedImage> ReadImageAsync(byte[] bytes, int channelCount = 3)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            return await TextureDecoder.DecodeJpegAsync(bytes, channelCount);
        }

        /// <summary>
        /// Decoding runs on a background thread, and the returned buffer is resized to the
        /// requested channel count when a supported conversion exists.
        /// </summary>
        public async static Task<DecodedImage> DecodeJpegAsync(byte[] bytes, int channelCount)
        {
            return await ModelLoader.RunOnBackgroundThread(() =>
            {
                var image = new NanoJpeg.Image(bytes, false);
                var raw = new DecodedImage();
                raw.width = image.Width;
                raw.height = image.Height;
                raw.channelCount = channelCount;

                if (image.ChannelCount == channelCount)
                {
                    // When the counts match, the decoder's own array is handed over without a
                    // copy.
                    raw.pixels = image.Data;
                }
                else if (image.ChannelCount == 3 && channelCount == 1)
                {
                    // Keeps the first channel of each pixel: a 2x2 RGB image gives 4 bytes taken
                    // from indices 0, 3, 6 and 9.
                    var pixelCount = raw.width * raw.height;
                    raw.pixels = new byte[pixelCount];
                    for (int i = 0; i < pixelCount; i++)
                    {
                        raw.pixels[i] = image.Data[3 * i];
                    }
                }
                else
                {
                    // Any other pairing, such as a single-channel JPEG when CachedTexture asks for
                    // 3, logs and yields null, and ToTexture then returns null as well.
                    Debug.Log(ErrorMessages.Messages.UnsupportedJpegChannelCount());
                    return null;
                }

                return raw;
            }, default);
        }

        public async static Task<DecodedImage> MergeAlphaAsync(byte[] bytes, byte[] alphaBytes)
        {
            if (bytes == null || bytes.Length == 0)
            {
                return null;
            }

            // The colour and alpha images are decoded at the same time on background threads, and
            // the colour result is awaited first.
            var colorTask = ModelLoader.RunOnBackgroundThread(() => new NanoJpeg.Image(bytes, true), default);

            Task<NanoJpeg.Image> alphaTask = null;

            if (alphaBytes != null && alphaBytes.Length > 0)
            {
                alphaTask = ModelLoader.RunOnBackgroundThread(() => new NanoJpeg.Image(alphaBytes, true), default);
            }

            var colorImage = await colorTask;


            NanoJpeg.Image alphaImage = null;

            if (alphaTask != null)
            {
                alphaImage = await alphaTask;
            }


            var raw = new DecodedImage();
            raw.width = colorImage.Width;
            raw.height = colorImage.Height;

            // An alpha image whose size differs from the colour image is dropped, and the colour
            // data is returned with its own channel count.
            if (alphaImage != null && alphaImage.Width == colorImage.Width && alphaImage.Height == colorImage.Height)
            {
                // RGBA = 4 channel
                await ModelLoader.RunOnBackgroundThread(() =>
                {
                    var pixelCount = colorImage.Width * colorImage.Height;
                    var imageData = new byte[pixelCount * 4];
                    var step = colorImage.ChannelCount >= 3 ? 1 : 0; // a grayscale base gives all three colours
                    for (int i = 0; i < pixelCount; i++)
                    {
                        // For a 3-channel colour image, a 1-channel alpha image and i = 2, colour
                        // bytes 6 to 8 and alpha byte 2 are written to output bytes 8 to 11.
                        var colorPos = i * colorImage.ChannelCount;
                        var alphaPos = i * alphaImage.ChannelCount;
                        var rgbaPos = 4 * i;
                        imageData[rgbaPos] = colorImage.Data[colorPos];
                        imageData[rgbaPos + 1] = colorImage.Data[colorPos + step];
                        imageData[rgbaPos + 2] = colorImage.Data[colorPos + 2 * step];
                        imageData[rgbaPos + 3] = alphaImage.Data[alphaPos];
                    }
                    raw.pixels = imageData;
                    raw.channelCount = 4;
                    // The lambda has to return a value, but the 1 is not used; the results are
                    // passed back through raw.
                    return 1;
                }, default);
            }
            else
            {
                raw.pixels = colorImage.Data;
                raw.channelCount = colorImage.ChannelCount;
            }


            return raw;
        }
    }
}
