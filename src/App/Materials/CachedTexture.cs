/*
 * Loads one texture from a byte range of a cached block and holds it for the lease pool it derives
 * from. CreateResourceAsync fetches the range through the given RangeCacheLoader, picks a decoder
 * from the block label's suffix and keeps the result in the texture field. OnLastRelease destroys
 * that texture and lowers the global texture count that creation raised. SetSrgb has to be called
 * before creation, because the flag is only read while decoding.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using App.Meshes;
using Object = UnityEngine.Object;
using Valsafen;

namespace App.Materials
{
    internal class CachedTexture : LeasePool<Texture2D>
    {
        private readonly BlockInfo blockInfo;
        private readonly string cachePrefix;
        /// <summary>
        /// Read only in CreateResourceAsync, where it is inverted into the decoders' linear flag,
        /// so the default false produces a linear texture.
        /// </summary>
        private bool isSrgb;
        private Texture2D texture;

        internal BlockInfo GetBlockInfo() => blockInfo;

        internal string GetCachePrefix() => cachePrefix;

        internal CachedTexture(string cachePrefix, BlockInfo blockInfo)
        {
            this.cachePrefix = cachePrefix;
            this.blockInfo = blockInfo;
        }

        ~CachedTexture()
        {
        }

        internal void SetSrgb(bool srgb) => isSrgb = srgb;

        protected override async Task<Texture2D> CreateResourceAsync(RangeCacheLoader fetcher, CancellationToken cancellation)
        {
            cancellation.ThrowIfCancellationRequested();

            try
            {
                var kind = GetSourceKind(blockInfo.Label);

                var bytes = await fetcher.GetRangeAsync(blockInfo, cachePrefix, cancellation);

                cancellation.ThrowIfCancellationRequested();

                // A label with neither suffix goes through no case, so a fresh instance returns
                // null without any error.
                switch (kind)
                {
                    case SourceKind.Primary:
                        {
                            texture = await TextureDecoder.LoadTextureAsync(bytes, !isSrgb, 0);
                            break;
                        }
                    case SourceKind.Secondary:
                        {
                            var image = await TextureDecoder.ReadImageAsync(bytes, 3);
                            if (!cancellation.IsCancellationRequested)
                                texture = TextureDecoder.ToTexture(image, !isSrgb);
                            break;
                        }
                }
            }
            catch (Exception)
            {
                // Once cancellation is requested, decode or fetch failures are swallowed so that
                // the check further down throws an OperationCanceledException instead of the
                // decode error.
                if (!cancellation.IsCancellationRequested)
                    throw;
            }

            // The count is raised before the cancellation check so that OnLastRelease, which
            // lowers it whenever texture is set, keeps the global count balanced.
            if (texture != null)
                GlobalTextureCount.Count++;

            // The caller gets no result after cancellation and so can never release it, which is
            // why the texture is destroyed here.
            if (cancellation.IsCancellationRequested)
                OnLastRelease();

            cancellation.ThrowIfCancellationRequested();

            return texture;
        }

        protected override void OnLastRelease()
        {
            if (texture != null)
            {
                GlobalTextureCount.Count--;

                // Object.Destroy defers removal to the end of the frame and is meant for play
                // mode; outside play mode DestroyImmediate removes the texture at once.
                if (Application.isPlaying)
                {
                    Object.Destroy(texture);
                }
                else
                {
                    Object.DestroyImmediate(texture);
                }

                texture = null;
            }


            GC.SuppressFinalize(this);
        }


        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        static private bool MatchesSuffix(string label, string shortSuffix, string longSuffix)
        {
            if (label == null || label.Length < 3)
            {
                return false;
            }

            var lastThree = label.AsSpan(label.Length - 3);

            if ((label.Length >= 4) && label.AsSpan(label.Length - 4).SequenceEqual(longSuffix.AsSpan()))
            {
                return true;
            }

            return lastThree.EndsWith(shortSuffix.AsSpan());
        }

        private enum SourceKind
        {
            Unknown,
            Primary,
            Secondary,
        }

        private static SourceKind GetSourceKind(string label)
        {
            // The first pair is tested first, so a label that matches both pairs is treated as
            // Primary.
            if (MatchesSuffix(label, ErrorMessages.Messages.KtxExtension(), ErrorMessages.Messages.Ktx2Extension()))
            {
                return SourceKind.Primary;
            }

            if (MatchesSuffix(label, ErrorMessages.Messages.JpgExtension(), ErrorMessages.Messages.JpegExtension()))
            {
                return SourceKind.Secondary;
            }

            return SourceKind.Unknown;
        }
    }
}
