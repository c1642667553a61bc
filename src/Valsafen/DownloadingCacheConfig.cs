/*
 * Size limits shared by reference among the caches built around them; each starts at zero.
 */
namespace Valsafen
{
    public class DownloadingCacheConfig
    {
        public long MaxMemoryCacheSize = 0;
        public long MaxDiskCacheSize = 0;
        public long MaxDiskChunkSize = 0;
    }
}
