/*
 * Fixes how GameFileInfo decides that a file needs updating and the order in which it picks the
 * expected hash and its algorithm.
 */
using FastLauncher.Core;
using Xunit;

namespace FastLauncher.Tests
{
    public class GameFileInfoTests
    {
        [Fact]
        public void NeedsUpdateFollowsPresenceSizeAndHash()
        {
            // A missing file always needs an update, and so does a size mismatch. With Size -1, a
            // local size of 5 does not force an update and the hash comparison ignores letter
            // case. Equal sizes with no hash need nothing, and a differing CRC32 needs an update.
            Assert.True(new GameFileInfo { Exists = false }.NeedsUpdate());
            Assert.True(new GameFileInfo { Exists = true, Size = 10, LocalSize = 5 }.NeedsUpdate());
            Assert.False(new GameFileInfo { Exists = true, Size = -1, LocalSize = 5, XxHash64 = "ABCDEF0123456789", LocalHash = "abcdef0123456789" }.NeedsUpdate());
            Assert.False(new GameFileInfo { Exists = true, Size = 5, LocalSize = 5 }.NeedsUpdate());
            Assert.True(new GameFileInfo { Exists = true, Crc32 = "CBF43926", LocalHash = "CBF43927" }.NeedsUpdate());
        }

        [Fact]
        public void ExpectedHashPrefersXxHash64ThenXxHash32ThenCrc32()
        {
            var file = new GameFileInfo { XxHash64 = "ABCDEF0123456789", XxHash32 = "02CC5D05", Crc32 = "CBF43926" };
            Assert.Equal("ABCDEF0123456789", file.GetExpectedHash());
            Assert.Equal(HashAlgorithmType.XxHash64, file.HashType);

            file.XxHash64 = null;
            Assert.Equal("02CC5D05", file.GetExpectedHash());
            Assert.Equal(HashAlgorithmType.XxHash32, file.HashType);

            // An empty string counts as absent, just like null, so the choice falls through to
            // CRC32.
            file.XxHash32 = "";
            Assert.Equal("CBF43926", file.GetExpectedHash());
            Assert.Equal(HashAlgorithmType.Crc32, file.HashType);

            file.Crc32 = null;
            Assert.Null(file.GetExpectedHash());
        }
    }
}
