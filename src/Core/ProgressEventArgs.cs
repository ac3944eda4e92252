/*
 * Plain data carriers for progress events and operation results, with settable properties and no
 * logic. Nothing here checks or clamps the values.
 */
using System;

namespace FastLauncher.Core
{
    public class ProgressEventArgs : EventArgs
    {
        public double ProgressPercentage { get; set; }
        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
        public double DownloadedMB { get; set; }
        public double SpeedMBps { get; set; }
    }

    public class CheckResult
    {
        /// <summary>
        /// Success starts as false and ErrorMessage as null until the producer sets them, so an
        /// untouched result reads as a failure.
        /// </summary>
        public bool Success { get; set; }
        public int TotalFiles { get; set; }
        public int UpdatedFiles { get; set; }
        public string? ErrorMessage { get; set; }
        public bool LauncherUpdated { get; set; }
    }

    public class DownloadResult
    {
        /// <summary>
        /// Defaults to false, like CheckResult.Success.
        /// </summary>
        public bool Success { get; set; }
        public long FileSize { get; set; }
        public string? ErrorMessage { get; set; }
    }

    public class ThreadProgressEventArgs : EventArgs
    {
        public int ThreadId { get; set; }
        /// <summary>
        /// Starts as an empty string, as Status does below, so handlers see null only if it is
        /// assigned explicitly.
        /// </summary>
        public string FileName { get; set; } = "";
        public long CurrentBytes { get; set; }
        public long TotalBytes { get; set; }
        public bool IsActive { get; set; }
    }

    public class StatusWithProgressEventArgs : EventArgs
    {
        public string Status { get; set; } = "";
        public int ProcessedFiles { get; set; }
        public int TotalFiles { get; set; }
    }
}
