/*
 * Holds launcher settings with built-in defaults and persists them as indented JSON. The file path
 * is relative, so it resolves against the working directory. Load and Save swallow every
 * exception: a missing, unreadable or malformed file yields defaults, and a failed write leaves no
 * trace. Load does not call Validate, so loaded values stay unclamped until a caller runs it.
 */
using System;
using System.IO;
using Newtonsoft.Json;

namespace FastLauncher.Core
{
    public class LauncherConfig
    {
        private static readonly string ConfigPath = "launcher_config.json";
        
        public string QuickUpdateUrl { get; set; } = "https://203.0.113.10/update/update.xml";
        public string FullUpdateUrl { get; set; } = "https://203.0.113.10/update/Fullupdate.xml";
        public string FileDownloadBaseUrl { get; set; } = "https://203.0.113.10/update/files/";
        public string GameDirectory { get; set; } = ".";
        public string GameExecutablePath { get; set; } = @"SolnoFen/l2.exe";
        
        
        public int MaxConcurrentDownloads { get; set; } = 3;
        /// <summary>
        /// Captured when the object is constructed, from the machine's logical processor count.
        /// </summary>
        public int MaxConcurrentHashChecks { get; set; } = Environment.ProcessorCount;
        public int DownloadTimeoutSeconds { get; set; } = 300;
        public int HashBufferSizeKB { get; set; } = 64;
        
        
        /// <summary>
        /// Newtonsoft writes enums as integers by default, so the saved value depends on
        /// HashAlgorithmType's member order.
        /// </summary>
        public HashAlgorithmType HashAlgorithm { get; set; } = HashAlgorithmType.XxHash64;
        public string UserAgent { get; set; } = "FastLauncher/2.0 (xxHash64)";
        public int HttpRetryCount { get; set; } = 3;
        public int HttpRetryDelayMs { get; set; } = 1000;
        public bool FallbackToCrc32 { get; set; } = true;

        public static LauncherConfig Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    var json = File.ReadAllText(ConfigPath);
                    // Properties absent from the JSON keep their initializer defaults. A JSON
                    // literal null produces a fresh default object.
                    return JsonConvert.DeserializeObject<LauncherConfig>(json) ?? new LauncherConfig();
                }
            }
            catch (Exception)
            {
                
            }

            return new LauncherConfig();
        }

        public void Save()
        {
            try
            {
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(ConfigPath, json);
            }
            catch (Exception)
            {
                
            }
        }

        
        public void Validate()
        {
            // Clamps each value into a range. Downloads go to 1 through 8, so 12 becomes 8 and 0
            // becomes 1. Hash checks go to 1 through twice the processor count, the buffer to 4
            // through 1024 KB, and the timeout to 30 through 3600 seconds.
            MaxConcurrentDownloads = Math.Max(1, Math.Min(MaxConcurrentDownloads, 8));
            MaxConcurrentHashChecks = Math.Max(1, Math.Min(MaxConcurrentHashChecks, Environment.ProcessorCount * 2));
            HashBufferSizeKB = Math.Max(4, Math.Min(HashBufferSizeKB, 1024));
            DownloadTimeoutSeconds = Math.Max(30, Math.Min(DownloadTimeoutSeconds, 3600));
        }
    }
}
