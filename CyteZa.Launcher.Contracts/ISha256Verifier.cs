using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Contract defining file systems integrity validation utilities.
    /// </summary>
    public interface ISha256Verifier
    {
        /// <summary>
        /// Computes the SHA-256 cryptographic hash of a local byte array.
        /// </summary>
        string ComputeSha256Hex(byte[] data);

        /// <summary>
        /// Asynchronously computes the SHA-256 cryptographic hash of a local file on disk.
        /// </summary>
        Task<string> ComputeFileSha256Async(string filePath, IProgress<long> bytesReadProgress, CancellationToken cancellationToken);

        /// <summary>
        /// Performs a full integrity verification, checking existence, physical file size, and cryptographic hash.
        /// </summary>
        Task<FileIntegrityCheckResult> VerifyFileIntegrityAsync(
            string absolutePath,
            string relativePath,
            string expectedSha256Hex,
            long expectedSizeBytes,
            IProgress<long> bytesReadProgress,
            CancellationToken cancellationToken);
    }
}
