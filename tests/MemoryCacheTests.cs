/*
 * Checks the memory cache's limits on IServiceMemAddr. Lowering MemoryCacheSize trims the stored
 * entries to the new count. Changing MemoryCacheEntrySize or calling InvalidateMemoryCache empties
 * it. The cache is enabled at first and disabled whenever either size is zero.
 */
using Intel.DAL.Builders.Common.Impl;
using Intel.DAL.Services.MemAddr;
using Xunit;

namespace MemAddr.Tests
{
    public class MemoryCacheTests
    {
        private static void _Fill(IServiceMemAddr memAddr, int count)
        {
            for (int i = 0; i < count; i++)
            {
                // Count grows across calls, so GetMemoryCache returns the same cache each time.
                memAddr.GetMemoryCache().Add(new IndexList(), new DataStore());
            }
        }

        [Fact]
        public void TheCacheSizeReachesTheCacheAndTheEntrySizeOrAnInvalidateEmptiesIt()
        {
            IServiceMemAddr memAddr = new Target("cache").MemAddr;
            _Fill(memAddr, 3);

            // Three entries are trimmed to two.
            memAddr.MemoryCacheSize = 2;
            Assert.Equal(2, memAddr.GetMemoryCache().Count);

            // An entry-size change clears every entry rather than trimming.
            memAddr.MemoryCacheEntrySize = 1024;
            Assert.Equal(0, memAddr.GetMemoryCache().Count);

            _Fill(memAddr, 2);
            memAddr.InvalidateMemoryCache();
            Assert.Equal(0, memAddr.GetMemoryCache().Count);
        }

        [Fact]
        public void TheCacheIsDisabledWhenEitherSizeIsZero()
        {
            IServiceMemAddr memAddr = new Target("cacheenabled").MemAddr;
            Assert.True(memAddr.IsMemoryCacheEnabled());

            memAddr.MemoryCacheSize = 0;
            Assert.False(memAddr.IsMemoryCacheEnabled());

            memAddr.MemoryCacheSize = 32;
            memAddr.MemoryCacheEntrySize = 0;
            Assert.False(memAddr.IsMemoryCacheEnabled());
        }
    }
}
