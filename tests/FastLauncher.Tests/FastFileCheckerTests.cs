/*
 * Runs FastFileChecker end to end against a loopback TestServer. Each test puts files and an XML
 * file list on the server, fills a temporary game folder, runs CheckFilesAsync and then checks
 * four things: the result, the files on disk, how many times the server saw each path, and the
 * events the checker raised. Events go into concurrent queues and are read only after the check
 * has been awaited.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FastLauncher.Core;
using Xunit;

namespace FastLauncher.Tests
{
    public class FastFileCheckerTests
    {
        /// <summary>
        /// Builds repeatable content where byte i is (i * 31 + seed) cut to 8 bits, so seed 1
        /// starts 1, 32, 63. Two arrays of the same length with different seeds differ at every
        /// byte, and the tests use this to make an outdated copy.
        /// </summary>
        private static byte[] Bytes(int length, int seed) => Enumerable.Range(0, length).Select(i => (byte)(i * 31 + seed)).ToArray();

        /// <summary>
        /// Formats the 64-bit xxHash as 16 uppercase hex digits, keeping leading zeros, which is
        /// the checksum form the lists carry.
        /// </summary>
        private static string XxHash64Hex(byte[] bytes) => XxHash64.HashToUInt64(bytes).ToString("X16");

        /// <summary>
        /// fullCheck picks the list to load, and the config points the quick and full URLs at these
        /// two names, so one list is checked per run.
        /// </summary>
        [Theory]
        [InlineData(false, "update.xml")]
        [InlineData(true, "Fullupdate.xml")]
        public async Task CheckDownloadsMissingAndOutdatedFilesOnly(bool fullCheck, string listName)
        {
            using var server = new TestServer();
            var game = TestServer.TempFolder();
            // Sets up three cases: good.bin is already on disk and unchanged, old.bin is on disk
            // with other content, and new.bin (20000 bytes) is absent and sits in a subfolder the
            // checker has to create.
            byte[] good = Bytes(100, 1), outdated = Bytes(300, 2), missing = Bytes(20000, 3);
            server.Put("files/good.bin", good);
            server.Put("files/old.bin", outdated);
            server.Put("files/data/new.bin", missing);
            server.PutList(listName,
                $"<file path=\"good.bin\" checksum=\"{XxHash64Hex(good)}\"/>" +
                $"<file path=\"old.bin\" checksum=\"{XxHash64Hex(outdated)}\"/>" +
                $"<file path=\"data/new.bin\" checksum=\"{XxHash64Hex(missing)}\"/>");
            File.WriteAllBytes(Path.Combine(game, "good.bin"), good);
            // This has the same 300-byte length as the served file but seed 9, so only the hash
            // comparison can find that it is outdated.
            File.WriteAllBytes(Path.Combine(game, "old.bin"), Bytes(300, 9));

            using var checker = new FastFileChecker(server.Config(game));
            var progress = new ConcurrentQueue<ProgressEventArgs>();
            var toReplace = new ConcurrentQueue<int>();
            checker.ProgressChanged += (_, e) => progress.Enqueue(e);
            checker.FilesToReplaceCountChanged += (_, count) => toReplace.Enqueue(count);

            var result = await checker.CheckFilesAsync(fullCheck);

            Assert.True(result.Success);
            // The two updates are old.bin and data/new.bin; good.bin matched its checksum.
            Assert.Equal(2, result.UpdatedFiles);
            Assert.Equal(outdated, File.ReadAllBytes(Path.Combine(game, "old.bin")));
            Assert.Equal(missing, File.ReadAllBytes(Path.Combine(game, "data", "new.bin")));
            // good.bin is never requested, which shows a file that matches is skipped rather than
            // downloaded again.
            Assert.False(server.Requests.ContainsKey("files/good.bin"));
            // The highest count reported for files to replace is one per file that needed a
            // download.
            Assert.Equal(2, toReplace.Max());
            // Progress must reach 100 percent at some point. The traffic check that follows
            // expects 300 + 20000 = 20300 bytes, which is 20300 / 1048576 or about 0.01936 MB,
            // compared to nine decimal places.
            Assert.Equal(100, progress.Max(e => e.ProgressPercentage));
            // Трафик равен отданным сервером байтам, в том числе файлам меньше буфера в 8 КБ
            Assert.Equal((outdated.Length + missing.Length) / 1024.0 / 1024.0, progress.Max(e => e.DownloadedMB), 9);
        }

        [Fact]
        public async Task CancelledCheckThrowsAndReportsCancellation()
        {
            using var server = new TestServer();
            server.PutList("update.xml", "<file path=\"a.bin\" checksum=\"0123456789ABCDEF\"/>");
            using var checker = new FastFileChecker(server.Config(TestServer.TempFolder()));
            var statuses = new ConcurrentQueue<string>();
            checker.StatusChanged += (_, status) => statuses.Enqueue(status);

            // A token that is already cancelled must make the check throw. ThrowsAnyAsync also
            // accepts subclasses such as TaskCanceledException, and the last status raised must be
            // the localized cancellation text.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => checker.CheckFilesAsync(false, new CancellationToken(true)));

            Assert.Equal(Localization.Get("OperationCanceled"), statuses.Last());
        }

        /// <summary>
        /// A launcher name containing &amp; is still reported as updated, but no update script is
        /// written for it.
        /// </summary>
        [Theory]
        [InlineData("FastLauncher.exe", true)]
        [InlineData("Fast&Launcher.exe", false)]
        public async Task NewerLauncherIsDownloadedBesideAnUpdateScript(string launcherName, bool scriptWritten)
        {
            using var server = new TestServer();
            var launcher = Bytes(1000, 4);
            server.Put("files/" + launcherName, launcher);
            server.Put("files/game.bin", Bytes(10, 5));
            // The & is escaped as &amp; so the list stays well-formed XML.
            server.PutList("update.xml",
                $"<file path=\"{launcherName.Replace("&", "&amp;")}\" checksum=\"{XxHash64Hex(launcher)}\"/>" +
                $"<file path=\"game.bin\" checksum=\"{XxHash64Hex(Bytes(10, 5))}\"/>");
            // The local launcher copy and the script live in the working directory, so the test
            // moves into a fresh temp folder and uses "." as the game folder. The finally block
            // puts the process-wide directory back.
            var previousDirectory = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(TestServer.TempFolder());
            try
            {
                // A different seed gives the local launcher a hash that does not match the listed
                // checksum.
                File.WriteAllBytes(launcherName, Bytes(1000, 6));
                using var checker = new FastFileChecker(server.Config("."));

                var result = await checker.CheckFilesAsync(false);

                Assert.True(result.Success);
                Assert.True(result.LauncherUpdated);
                // game.bin is missing locally yet is never fetched, so the check stops before the
                // other files once the launcher needs updating.
                Assert.False(server.Requests.ContainsKey("files/game.bin"));
                Assert.Equal(scriptWritten, File.Exists("update_launcher.bat"));
                if (scriptWritten)
                {
                    // The new launcher is written beside the old one with a .new suffix. The
                    // script moves it over the exe and starts it again with --continue-check.
                    Assert.Equal(launcher, File.ReadAllBytes("FastLauncher.exe.new"));
                    var script = File.ReadAllText("update_launcher.bat");
                    Assert.Contains("move \"FastLauncher.exe.new\" \"FastLauncher.exe\"", script);
                    Assert.Contains("start \"\" \"FastLauncher.exe\" --continue-check", script);
                }
            }
            finally
            {
                Directory.SetCurrentDirectory(previousDirectory);
            }
        }

        [Fact]
        public async Task ServerErrorsEndTheCheckOrTheFile()
        {
            // Nothing listens on a FreePort port, so loading the list fails to connect.
            var silent = new LauncherConfig { QuickUpdateUrl = $"http://127.0.0.1:{TestServer.FreePort()}/update.xml", GameDirectory = TestServer.TempFolder() };
            using (var checker = new FastFileChecker(silent))
            {
                var result = await checker.CheckFilesAsync(false);
                Assert.False(result.Success);
                Assert.Contains("serverFiles == null", result.ErrorMessage);
            }

            using var server = new TestServer();
            // An empty entry string still produces the <files> root element, so the list parses
            // but contains no files.
            server.PutList("update.xml", "");
            using (var checker = new FastFileChecker(server.Config(TestServer.TempFolder())))
            {
                var result = await checker.CheckFilesAsync(false);
                Assert.False(result.Success);
                Assert.Equal("Список файлов с сервера пуст", result.ErrorMessage);
            }

            // A file the server lacks fails only that file, and the check still succeeds. The
            // three requests show the download was tried again, and HttpRetryDelayMs of 1 keeps
            // the waits between tries short.
            server.PutList("update.xml", "<file path=\"lost.bin\" checksum=\"0123456789ABCDEF\"/>");
            using (var checker = new FastFileChecker(server.Config(TestServer.TempFolder())))
            {
                var result = await checker.CheckFilesAsync(false);
                Assert.True(result.Success);
                Assert.Equal(3, server.Requests["files/lost.bin"]);
            }
        }

        [Fact]
        public async Task FileNameOutsideGameFolderEndsCheckWithError()
        {
            using var server = new TestServer();
            // A path with .. that would leave the game folder ends the whole check. The last
            // status is the CheckError text formatted with that same message.
            server.PutList("update.xml", "<file path=\"../escape.bin\" checksum=\"0123456789ABCDEF\"/>");
            using var checker = new FastFileChecker(server.Config(TestServer.TempFolder()));
            var statuses = new ConcurrentQueue<string>();
            checker.StatusChanged += (_, status) => statuses.Enqueue(status);

            var result = await checker.CheckFilesAsync(false);

            Assert.False(result.Success);
            Assert.Contains("outside the game directory", result.ErrorMessage);
            Assert.Equal(Localization.Get("CheckError", result.ErrorMessage!), statuses.Last());
        }

        /// <summary>
        /// Covers every checksum form the list can take: lowercase xxHash64, 8-digit lowercase
        /// CRC-32 under checksum, and a decimal crc32 attribute under name with a backslash path.
        /// The entry with an empty path and the entry with no checksum are not counted, which is
        /// why TotalFiles is 3 out of 5.
        /// </summary>
        [Fact]
        public async Task EveryListFormFindsMatchingFilesUpToDate()
        {
            using var server = new TestServer();
            var game = TestServer.TempFolder();
            Directory.CreateDirectory(Path.Combine(game, "sub"));
            byte[] a = Bytes(50, 7), b = Bytes(60, 8), c = Bytes(70, 9);
            File.WriteAllBytes(Path.Combine(game, "a.bin"), a);
            File.WriteAllBytes(Path.Combine(game, "b.bin"), b);
            File.WriteAllBytes(Path.Combine(game, "sub", "c.bin"), c);
            var crcHex = Crc32.HashToUInt32(b).ToString("x8");
            // Guards that the CRC hex really contains a letter, so the lowercase form is actually
            // tested.
            Assert.Contains(crcHex, ch => char.IsLetter(ch));
            server.PutList("update.xml",
                $"<file path=\"a.bin\" checksum=\"{XxHash64Hex(a).ToLowerInvariant()}\"/>" +
                $"<file path=\"b.bin\" checksum=\"{crcHex}\"/>" +
                $"<file name=\"sub\\c.bin\" crc32=\"{Crc32.HashToUInt32(c)}\"/>" +
                "<file path=\"\" checksum=\"0123456789ABCDEF\"/>" +
                "<file path=\"nochecksum.bin\"/>");
            using var checker = new FastFileChecker(server.Config(game));

            var result = await checker.CheckFilesAsync(false);

            Assert.True(result.Success);
            Assert.Equal(3, result.TotalFiles);
            Assert.Equal(0, result.UpdatedFiles);
            // The single request is the list itself, so no file was downloaded.
            Assert.Single(server.Requests);
        }
    }
}
