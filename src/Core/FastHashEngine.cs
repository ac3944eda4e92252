/*
 * Computes xxHash64, xxHash32 and CRC-32 checksums of files or streams by feeding 64 KB chunks
 * into System.IO.Hashing accumulators. Each path overload opens the file for shared sequential
 * reading and hands the stream to its stream overload, which owns the read loop. ComputeHashAsync
 * picks the overload for an algorithm and renders the result as fixed-width uppercase hex.
 * IsValidHashFormat and ParseHash go the other way, from text back to a number, using the same
 * digit counts.
 */
using System;
using System.IO;
using System.IO.Hashing;
using System.Threading;
using System.Threading.Tasks;

namespace FastLauncher.Core
{
    public static class FastHashEngine
    {
        /// <summary>
        /// Sized in bytes (64 KB). Both the FileStream's internal buffer and each read buffer use
        /// it.
        /// </summary>
        private const int DefaultBufferSize = 65536; 

        
        public static async Task<ulong> ComputeXxHash64Async(string filePath, CancellationToken cancellationToken = default)
        {
            // The using declaration disposes the stream only after the awaited hash completes.
            // FileShare.Read lets other readers open the file at the same time.
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultBufferSize, FileOptions.SequentialScan);
            return await ComputeXxHash64Async(fileStream, cancellationToken);
        }

        /// <summary>
        /// Reads from the stream's current position to its end, without rewinding or disposing the
        /// stream. An empty stream skips the loop and yields the digest of zero bytes.
        /// </summary>
        public static async Task<ulong> ComputeXxHash64Async(Stream stream, CancellationToken cancellationToken = default)
        {
            var hasher = new XxHash64();
            var buffer = new byte[DefaultBufferSize];
            int bytesRead;

            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                // Only the first bytesRead bytes are valid. A short final read leaves stale bytes
                // from the previous chunk in the rest of the buffer.
                hasher.Append(buffer.AsSpan(0, bytesRead));
                // Checks the token between chunks as well as inside ReadAsync, so cancellation
                // stops the loop even after a read that completed normally.
                cancellationToken.ThrowIfCancellationRequested();
            }

            return hasher.GetCurrentHashAsUInt64();
        }

        
        public static async Task<uint> ComputeXxHash32Async(string filePath, CancellationToken cancellationToken = default)
        {
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultBufferSize, FileOptions.SequentialScan);
            return await ComputeXxHash32Async(fileStream, cancellationToken);
        }

        public static async Task<uint> ComputeXxHash32Async(Stream stream, CancellationToken cancellationToken = default)
        {
            var hasher = new XxHash32();
            var buffer = new byte[DefaultBufferSize];
            int bytesRead;

            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                hasher.Append(buffer.AsSpan(0, bytesRead));
                cancellationToken.ThrowIfCancellationRequested();
            }

            return hasher.GetCurrentHashAsUInt32();
        }

        
        public static async Task<uint> ComputeCrc32Async(string filePath, CancellationToken cancellationToken = default)
        {
            using var fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, DefaultBufferSize, FileOptions.SequentialScan);
            return await ComputeCrc32Async(fileStream, cancellationToken);
        }

        public static async Task<uint> ComputeCrc32Async(Stream stream, CancellationToken cancellationToken = default)
        {
            var hasher = new Crc32();
            var buffer = new byte[DefaultBufferSize];
            int bytesRead;

            while ((bytesRead = await stream.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
            {
                hasher.Append(buffer.AsSpan(0, bytesRead));
                cancellationToken.ThrowIfCancellationRequested();
            }

            return hasher.GetCurrentHashAsUInt32();
        }

        
        /// <summary>
        /// X16 and X8 pad with leading zeros, so a 64-bit value of 0x1F becomes 000000000000001F.
        /// These widths match the lengths IsValidHashFormat expects.
        /// </summary>
        public static async Task<string> ComputeHashAsync(string filePath, HashAlgorithmType algorithm, CancellationToken cancellationToken = default)
        {
            return algorithm switch
            {
                HashAlgorithmType.XxHash64 => (await ComputeXxHash64Async(filePath, cancellationToken)).ToString("X16"),
                HashAlgorithmType.XxHash32 => (await ComputeXxHash32Async(filePath, cancellationToken)).ToString("X8"),
                HashAlgorithmType.Crc32 => (await ComputeCrc32Async(filePath, cancellationToken)).ToString("X8"),
                _ => throw new ArgumentException($"Unsupported hash algorithm: {algorithm}")
            };
        }

        
        /// <summary>
        /// Below 1 MB the result is 8192, below 10 MB 32768, below 100 MB the 64 KB default, and
        /// 131072 above that. For example, a 5 MB file gives 32768, and zero or negative sizes fall
        /// into the first case.
        /// </summary>
        public static int GetOptimalBufferSize(long fileSize)
        {
            return fileSize switch
            {
                < 1024 * 1024 => 8192,           
                < 10 * 1024 * 1024 => 32768,     
                < 100 * 1024 * 1024 => DefaultBufferSize, 
                _ => 131072                      
            };
        }

        
        public static bool IsValidHashFormat(string hash, HashAlgorithmType algorithm)
        {
            if (string.IsNullOrEmpty(hash)) return false;

            // An unknown algorithm maps to 0. Empty input has already returned false, so every
            // string then fails the length test.
            var expectedLength = algorithm switch
            {
                HashAlgorithmType.XxHash64 => 16,
                HashAlgorithmType.XxHash32 => 8,
                HashAlgorithmType.Crc32 => 8,
                _ => 0
            };

            // The string must pass both the length test and the hex pattern. The pattern accepts
            // either letter case, so 16 lowercase hex digits are valid for XxHash64.
            return hash.Length == expectedLength && 
                   System.Text.RegularExpressions.Regex.IsMatch(hash, @"^[0-9A-Fa-f]+$");
        }

        
        /// <summary>
        /// Returns a boxed ulong for XxHash64 and a boxed uint for the other two, so callers must
        /// cast to the matching type. Non-hex characters make Convert throw FormatException, and
        /// values too large for the type throw OverflowException.
        /// </summary>
        public static object ParseHash(string hashString, HashAlgorithmType algorithm)
        {
            return algorithm switch
            {
                HashAlgorithmType.XxHash64 => Convert.ToUInt64(hashString, 16),
                HashAlgorithmType.XxHash32 => Convert.ToUInt32(hashString, 16),
                HashAlgorithmType.Crc32 => Convert.ToUInt32(hashString, 16),
                _ => throw new ArgumentException($"Unsupported hash algorithm: {algorithm}")
            };
        }
    }
}
