/*
 * Parallel test runs are disabled for the whole assembly, which keeps tests that change the
 * working directory or the static language from overlapping. Each TestServer gets its own temp
 * folder and port. A background loop started in the constructor handles requests until Dispose
 * closes the listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using FastLauncher.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FastLauncher.Tests
{
    /// <summary>
    /// Loopback HTTP server for tests: serves the files of a temporary folder, answers 404 for others and counts requests per path.
    /// </summary>
    public sealed class TestServer : IDisposable
    {
        private readonly HttpListener _listener = new();

        public string Root { get; } = TempFolder();
        public string Url { get; }
        /// <summary>
        /// Keys are unescaped paths without the leading slash, such as files/lost.bin, and 404
        /// answers are counted too.
        /// </summary>
        public ConcurrentDictionary<string, int> Requests { get; } = new();

        public TestServer()
        {
            Url = $"http://127.0.0.1:{FreePort()}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Requests are served in the background and the task is discarded. The loop ends when
            // closing the listener makes GetContextAsync throw.
            _ = Task.Run(ServeAsync);
        }

        /// <summary>
        /// Port with nothing listening on it.
        /// </summary>
        public static int FreePort()
        {
            // Binding to port 0 lets the system choose a free port, which is read back and then
            // released.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string TempFolder()
        {
            // The N format of a new Guid gives each folder a unique name.
            var path = Path.Combine(Path.GetTempPath(), "fl-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(path);
            return path;
        }

        /// <summary>
        /// Writes a file under the served folder.
        /// </summary>
        public void Put(string relativePath, byte[] content)
        {
            var path = Path.Combine(Root, relativePath);
            // Creates the parent folders, so nested paths like files/data/new.bin can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, content);
        }

        /// <summary>
        /// Wraps the entries in a &lt;files&gt; root and stores them as UTF-8, so an empty string
        /// gives &lt;files&gt;&lt;/files&gt;.
        /// </summary>
        public void PutList(string name, string files) => Put(name, System.Text.Encoding.UTF8.GetBytes($"<files>{files}</files>"));

        /// <summary>
        /// Settings that point every URL of the check at this server and the game at the given folder.
        /// </summary>
        public LauncherConfig Config(string gameDirectory) => new LauncherConfig
        {
            QuickUpdateUrl = Url + "update.xml",
            FullUpdateUrl = Url + "Fullupdate.xml",
            FileDownloadBaseUrl = Url + "files/",
            GameDirectory = gameDirectory,
            HttpRetryDelayMs = 1
        };

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }

                // Unescaping maps names like Fast&Launcher.exe onto disk. Trimming the slash keeps
                // Path.Combine from discarding Root, which it would do for a rooted second path.
                var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath).TrimStart('/');
                // The request is counted before the existence check, so requests for missing files
                // are counted too.
                Requests.AddOrUpdate(relative, 1, (_, count) => count + 1);
                var path = Path.Combine(Root, relative);
                if (File.Exists(path))
                {
                    var bytes = await File.ReadAllBytesAsync(path);
                    // The length is set before the body is written, so the response goes out with
                    // a fixed Content-Length.
                    context.Response.ContentLength64 = bytes.Length;
                    await context.Response.OutputStream.WriteAsync(bytes);
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                // Close ends every response, including a 404 with no body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            // Closing the listener stops serving and ends the loop in ServeAsync.
            _listener.Close();
        }
    }
}
