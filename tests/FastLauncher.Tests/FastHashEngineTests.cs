/*
 * Checks FastHashEngine's static helpers: hashing a file against fixed vectors, validating and
 * parsing hash strings, and choosing a buffer size from the file size.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using FastLauncher.Core;
using Xunit;

namespace FastLauncher.Tests
{
    public class FastHashEngineTests
    {
        /// <summary>
        /// The first two cases hash empty input, and the third uses the standard CRC-32 check
        /// input. Results come back as uppercase hex, 16 digits for xxHash64 and 8 digits for the
        /// 32-bit hashes.
        /// </summary>
        [Theory]
        [InlineData("", HashAlgorithmType.XxHash64, "EF46DB3751D8E999")]
        [InlineData("", HashAlgorithmType.XxHash32, "02CC5D05")]
        [InlineData("123456789", HashAlgorithmType.Crc32, "CBF43926")]
        public async Task ComputeHashGivesPublishedVectors(string content, HashAlgorithmType algorithm, string expected)
        {
            var path = Path.Combine(TestServer.TempFolder(), "vector.bin");
            // WriteAllText with an empty string gives an empty file.
            File.WriteAllText(path, content);

            Assert.Equal(expected, await FastHashEngine.ComputeHashAsync(path, algorithm));
        }

        [Fact]
        public void HashFormatParsingAndBufferSizesAtTheirEdges()
        {
            // Lowercase hex is accepted; 15 digits, a non-hex G, or an empty string are rejected.
            Assert.True(FastHashEngine.IsValidHashFormat("0123456789abcdef", HashAlgorithmType.XxHash64));
            Assert.False(FastHashEngine.IsValidHashFormat("0123456789ABCDE", HashAlgorithmType.XxHash64));
            Assert.False(FastHashEngine.IsValidHashFormat("0123456G", HashAlgorithmType.Crc32));
            Assert.False(FastHashEngine.IsValidHashFormat("", HashAlgorithmType.XxHash32));

            Assert.Equal(ulong.MaxValue, FastHashEngine.ParseHash("FFFFFFFFFFFFFFFF", HashAlgorithmType.XxHash64));
            Assert.Equal(0xCBF43926UL, Convert.ToUInt64(FastHashEngine.ParseHash("cbf43926", HashAlgorithmType.Crc32)));

            // The buffer size steps up at 1 MB, 10 MB and 100 MB, so one byte below 1 MB still
            // gets 8192.
            Assert.Equal(8192, FastHashEngine.GetOptimalBufferSize(1024 * 1024 - 1));
            Assert.Equal(32768, FastHashEngine.GetOptimalBufferSize(1024 * 1024));
            Assert.Equal(65536, FastHashEngine.GetOptimalBufferSize(10 * 1024 * 1024));
            Assert.Equal(131072, FastHashEngine.GetOptimalBufferSize(100 * 1024 * 1024));
        }
    }
}
