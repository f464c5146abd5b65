using System.Security.Cryptography;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Streams files through SHA-256 and writes lower-case hex. One instance is shared by manifest
/// security, the downloader and the staging manager, so the constructor number caps how many files
/// it reads at the same time.
/// </summary>
public sealed class RealStreamingSha256Verifier : ISha256Verifier
{
    private const int BufferSize = 65536;

    private readonly SemaphoreSlim _readGate;

    public RealStreamingSha256Verifier(int maxConcurrentFileReads = 2)
    {
        _readGate = new SemaphoreSlim(Math.Max(1, maxConcurrentFileReads));
    }

    public string ComputeSha256Hex(byte[] data)
    {
        return Convert.ToHexStringLower(SHA256.HashData(data));
    }

    /// <summary>
    /// Reports the running total of bytes read. The file is opened with FileShare.Read, so a file
    /// another process holds open for writing fails with an IOException.
    /// </summary>
    public async Task<string> ComputeFileSha256Async(string filePath, IProgress<long> bytesReadProgress, CancellationToken cancellationToken)
    {
        await _readGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
            using var sha256 = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[BufferSize];
            long total = 0;
            int bytesRead;
            while ((bytesRead = await fs.ReadAsync(buffer.AsMemory(0, BufferSize), cancellationToken).ConfigureAwait(false)) > 0)
            {
                sha256.AppendData(buffer, 0, bytesRead);
                total += bytesRead;
                bytesReadProgress?.Report(total);
            }

            return Convert.ToHexStringLower(sha256.GetHashAndReset());
        }
        finally
        {
            _readGate.Release();
        }
    }

    /// <summary>
    /// Size is checked first: a wrong size is a HashMismatch without reading the file. Hashes are
    /// compared ignoring case. Cancellation is thrown, never turned into a status.
    /// </summary>
    public async Task<FileIntegrityCheckResult> VerifyFileIntegrityAsync(
        string absolutePath,
        string relativePath,
        string expectedSha256Hex,
        long expectedSizeBytes,
        IProgress<long> bytesReadProgress,
        CancellationToken cancellationToken)
    {
        var result = new FileIntegrityCheckResult
        {
            AbsolutePath = absolutePath,
            RelativePath = relativePath,
            ExpectedSha256Hex = expectedSha256Hex,
            ExpectedSizeBytes = expectedSizeBytes
        };

        if (!File.Exists(absolutePath))
        {
            result.Status = FileIntegrityStatus.FileNotFound;
            result.ErrorMessage = $"Arquivo não encontrado: '{relativePath}'.";
            return result;
        }

        try
        {
            result.ActualSizeBytes = new FileInfo(absolutePath).Length;
            if (result.ActualSizeBytes != expectedSizeBytes)
            {
                result.Status = FileIntegrityStatus.HashMismatch;
                result.ErrorMessage = $"Tamanho divergente em '{relativePath}' (esperado: {expectedSizeBytes} B, atual: {result.ActualSizeBytes} B).";
                return result;
            }

            result.ActualSha256Hex = await ComputeFileSha256Async(absolutePath, bytesReadProgress, cancellationToken).ConfigureAwait(false);
            if (!string.Equals(result.ActualSha256Hex, expectedSha256Hex, StringComparison.OrdinalIgnoreCase))
            {
                result.Status = FileIntegrityStatus.HashMismatch;
                result.ErrorMessage = $"Hash SHA-256 divergente em '{relativePath}'.";
                return result;
            }

            result.Status = FileIntegrityStatus.Valid;
            return result;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (FileNotFoundException ex)
        {
            result.Status = FileIntegrityStatus.FileNotFound;
            result.ErrorMessage = ex.Message;
        }
        catch (IOException ex) when (IsLockViolation(ex))
        {
            result.Status = FileIntegrityStatus.FileLocked;
            result.ErrorMessage = $"Arquivo bloqueado por outro processo: '{relativePath}' ({ex.Message})";
        }
        catch (Exception ex)
        {
            result.Status = FileIntegrityStatus.ReadError;
            result.ErrorMessage = $"Falha ao ler '{relativePath}': {ex.Message}";
        }

        return result;
    }

    /// <summary>
    /// Windows sharing (32) and lock (33) violations, carried in the low word of the HResult.
    /// </summary>
    private static bool IsLockViolation(IOException ex)
    {
        int code = ex.HResult & 0xFFFF;
        return code == 32 || code == 33;
    }
}
