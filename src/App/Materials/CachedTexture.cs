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
        private readonly BlockInfo info;
        private readonly string endPoint;
        private bool isSrgb;
        private Texture2D texture;

        internal BlockInfo Release() => info;

        internal string GetAssetPath() => endPoint;

        internal CachedTexture(string endPoint, BlockInfo info)
        {
            this.endPoint = endPoint;
            this.info = info;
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
                var type = GetSourceKind(info.Label);

                var bytes = await fetcher.GetRangeAsync(info, endPoint, cancellation);

                cancellation.ThrowIfCancellationRequested();

                switch (type)
                {
                    case SourceKind.Primary:
                        {
                            texture = await TextureDecoder.LoadTextureAsync(bytes, !isSrgb, 0);
                            break;
                        }
                    case SourceKind.Secondary:
                        {
                            var result = await TextureDecoder.ReadImageAsync(bytes, 3);
                            if (!cancellation.IsCancellationRequested)
                                texture = TextureDecoder.ToTexture(result, !isSrgb);
                            break;
                        }
                }
            }
            catch (Exception)
            {
                if (!cancellation.IsCancellationRequested)
                    throw;
            }

            if (texture != null)
                GlobalTextureCount.Count++;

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

            var aspan = label.AsSpan(label.Length - 3);

            if ((label.Length >= 4) && label.AsSpan(label.Length - 4).SequenceEqual(longSuffix.AsSpan()))
            {
                return true;
            }

            return aspan.EndsWith(shortSuffix.AsSpan());
        }

        private enum SourceKind
        {
            Unknown,
            Primary,
            Secondary,
        }

        private static SourceKind GetSourceKind(string label)
        {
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
