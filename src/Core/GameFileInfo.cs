/*
 * Models one manifest entry together with what is found on disk, and decides whether it must be
 * fetched again. UpdateLocalInfo fills Exists, LocalSize and LastModified through GetLocalPath,
 * which rejects names that resolve outside the game directory. LocalHash is assigned by other
 * code, and NeedsUpdate compares it with the strongest hash the entry carries. GetExpectedHash
 * records that hash's algorithm in HashType, so HashType is only meaningful after that call.
 */
using System;

namespace FastLauncher.Core
{
    public class GameFileInfo
    {
        public string FileName { get; set; } = string.Empty;
        public long Size { get; set; }
        public string? XxHash64 { get; set; }  
        public string? XxHash32 { get; set; }  
        public string? Crc32 { get; set; }     
        public DateTime LastModified { get; set; }
        
        
        public bool Exists { get; set; }
        public long LocalSize { get; set; }
        public FileStatus Status { get; set; } = FileStatus.Unknown;
        public string? LocalHash { get; set; }
        public HashAlgorithmType HashType { get; set; } = HashAlgorithmType.XxHash64;

        
        /// <summary>
        /// Priority is XxHash64, then XxHash32, then Crc32. If all three are empty, it returns null
        /// and leaves HashType at its previous value.
        /// </summary>
        public string? GetExpectedHash()
        {
            if (!string.IsNullOrEmpty(XxHash64))
            {
                HashType = HashAlgorithmType.XxHash64;
                return XxHash64;
            }
            else if (!string.IsNullOrEmpty(XxHash32))
            {
                HashType = HashAlgorithmType.XxHash32;
                return XxHash32;
            }
            else if (!string.IsNullOrEmpty(Crc32))
            {
                HashType = HashAlgorithmType.Crc32;
                return Crc32;
            }
            
            return null;
        }

        
        public bool NeedsUpdate()
        {
            if (!Exists) return true;
            // A Size of 0 skips the length test and leaves the decision to the hash.
            if (Size > 0 && LocalSize != Size) return true;
            
            var expectedHash = GetExpectedHash();
            // With no expected hash, a present file of the right size counts as current.
            if (expectedHash == null) return false; 
            
            // A null LocalHash never equals a non-null expected hash, so a file that was never
            // hashed is reported as needing an update.
            return !string.Equals(LocalHash, expectedHash, StringComparison.OrdinalIgnoreCase);
        }

        
        public string GetDownloadUrl(string baseUrl)
        {
            // TrimEnd strips every trailing slash. For example, base "files//" with name
            // "sub\a.dat" gives "files/sub/a.dat".
            return baseUrl.TrimEnd('/') + "/" + FileName.Replace('\\', '/');
        }

        
        public string GetLocalPath(string gameDirectory)
        {
            var normalizedFileName = FileName.Replace('/', System.IO.Path.DirectorySeparatorChar);
            // Path.Combine returns its second argument unchanged when that argument is rooted. The
            // containment check then rejects such a name when it points elsewhere.
            var localPath = gameDirectory == "." ? normalizedFileName : System.IO.Path.Combine(gameDirectory, normalizedFileName);
            EnsureInsideDirectory(gameDirectory, localPath);
            return localPath;
        }

        private void EnsureInsideDirectory(string gameDirectory, string localPath)
        {
            var basePath = System.IO.Path.GetFullPath(string.IsNullOrEmpty(gameDirectory) ? "." : gameDirectory);
            // The trailing separator stops a sibling folder such as "Game2" from passing as a
            // prefix match for base "Game".
            if (!System.IO.Path.EndsInDirectorySeparator(basePath))
            {
                basePath += System.IO.Path.DirectorySeparatorChar;
            }

            var fullPath = System.IO.Path.GetFullPath(localPath);
            // GetFullPath collapses ".." segments first. For example, "x/../../y" under base "/g/"
            // resolves to "/y", fails the prefix test and throws.
            if (!fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException($"File name resolves outside the game directory: {FileName}");
            }
        }

        
        public void UpdateLocalInfo(string gameDirectory)
        {
            // Can throw InvalidOperationException from the containment check.
            var fullPath = GetLocalPath(gameDirectory);
            
            if (System.IO.File.Exists(fullPath))
            {
                var fileInfo = new System.IO.FileInfo(fullPath);
                Exists = true;
                LocalSize = fileInfo.Length;
                // Replaces any manifest LastModified with the local write time, or with
                // DateTime.MinValue when the file is missing. Status and LocalHash are left
                // untouched.
                LastModified = fileInfo.LastWriteTime;
            }
            else
            {
                Exists = false;
                LocalSize = 0;
                LastModified = DateTime.MinValue;
            }
        }

        /// <summary>
        /// Every property is a string or a value type, so the copy shares no mutable state with the
        /// original.
        /// </summary>
        public GameFileInfo Clone()
        {
            return new GameFileInfo
            {
                FileName = FileName,
                Size = Size,
                XxHash64 = XxHash64,
                XxHash32 = XxHash32,
                Crc32 = Crc32,
                LastModified = LastModified,
                Exists = Exists,
                LocalSize = LocalSize,
                Status = Status,
                LocalHash = LocalHash,
                HashType = HashType
            };
        }

        public override string ToString()
        {
            // Evaluated before HashType is read in the interpolation, so the label names the
            // algorithm of the hash shown.
            var hash = GetExpectedHash();
            return $"{FileName} ({Size} bytes, {HashType}: {hash ?? "N/A"})";
        }
    }
}
