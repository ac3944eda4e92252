/*
 * Checks that LauncherConfig loads from the working folder, falls back to its defaults,
 * round-trips through Save and Load, and clamps settings in Validate.
 */
using System;
using System.IO;
using FastLauncher.Core;
using Xunit;

namespace FastLauncher.Tests
{
    public class LauncherConfigTests
    {
        [Fact]
        public void LoadReadsTheWorkingFolderAndFallsBackToDefaults()
        {
            // Load and Save use launcher_config.json in the working directory, so the test runs in
            // a fresh temp folder and restores the old directory afterwards.
            var previousDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(TestServer.TempFolder());
            try
            {
                var defaults = new LauncherConfig();
                Assert.All(new[] { defaults.QuickUpdateUrl, defaults.FullUpdateUrl, defaults.FileDownloadBaseUrl }, url => Assert.StartsWith("https://", url));
                // With no file present, Load returns the defaults.
                Assert.Equal(defaults.QuickUpdateUrl, LauncherConfig.Load().QuickUpdateUrl);

                // Unparsable JSON also falls back to the defaults instead of throwing.
                File.WriteAllText("launcher_config.json", "{ broken");
                Assert.Equal(defaults.FullUpdateUrl, LauncherConfig.Load().FullUpdateUrl);

                // Save writes the file that the next Load reads, including the enum setting.
                new LauncherConfig { GameDirectory = "game", MaxConcurrentDownloads = 2, HashAlgorithm = HashAlgorithmType.Crc32 }.Save();
                var loaded = LauncherConfig.Load();
                Assert.Equal("game", loaded.GameDirectory);
                Assert.Equal(2, loaded.MaxConcurrentDownloads);
                Assert.Equal(HashAlgorithmType.Crc32, loaded.HashAlgorithm);
            }
            finally
            {
                Directory.SetCurrentDirectory(previousDirectory);
            }
        }

        [Fact]
        public void ValidateClampsEachSettingAtBothEnds()
        {
            // The lower limits are 1 download, 1 hash check, 4 KB and 30 seconds.
            var low = new LauncherConfig { MaxConcurrentDownloads = 0, MaxConcurrentHashChecks = 0, HashBufferSizeKB = 1, DownloadTimeoutSeconds = 1 };
            low.Validate();
            Assert.Equal((1, 1, 4, 30), (low.MaxConcurrentDownloads, low.MaxConcurrentHashChecks, low.HashBufferSizeKB, low.DownloadTimeoutSeconds));

            // The upper limits are 8 downloads, twice the processor count for hash checks, 1024 KB
            // and 3600 seconds.
            var high = new LauncherConfig { MaxConcurrentDownloads = 99, MaxConcurrentHashChecks = 999, HashBufferSizeKB = 99999, DownloadTimeoutSeconds = 99999 };
            high.Validate();
            Assert.Equal((8, Environment.ProcessorCount * 2, 1024, 3600), (high.MaxConcurrentDownloads, high.MaxConcurrentHashChecks, high.HashBufferSizeKB, high.DownloadTimeoutSeconds));
        }
    }
}
