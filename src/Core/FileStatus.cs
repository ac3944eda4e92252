/*
 * Per-file check states plus the three checksum kinds. LauncherConfig saves HashAlgorithmType as a
 * number, so keep the member order.
 */
namespace FastLauncher.Core
{
    public enum FileStatus
    {
        Unknown,
        UpToDate,
        NeedsUpdate,
        Missing,
        Downloading,
        Downloaded,
        Error
    }

    public enum HashAlgorithmType
    {
        XxHash64,      
        XxHash32,      
        Crc32          
    }
}
