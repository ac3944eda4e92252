using System.Threading.Tasks;
using FastLauncher.Core;
using Xunit;

namespace FastLauncher.Tests
{
    public class FastFileCheckerTests
    {
        [Fact]
        public async Task ServerThatDoesNotAnswerEndsWithError()
        {
            var port = TestServer.FreePort();
            var config = new LauncherConfig { QuickUpdateUrl = $"http://127.0.0.1:{port}/update.xml", GameDirectory = TestServer.TempFolder() };
            using var checker = new FastFileChecker(config);

            var result = await checker.CheckFilesAsync(false);

            Assert.False(result.Success);
            Assert.Contains("serverFiles == null", result.ErrorMessage);
        }
    }
}
