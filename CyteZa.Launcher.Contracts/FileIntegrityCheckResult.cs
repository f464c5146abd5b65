/*
 * Holds the outcome of checking one file against an expected SHA-256 hex digest and byte size.
 * IsValid is computed from Status alone, so the hash and size fields never change it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class FileIntegrityCheckResult
{
    public FileIntegrityStatus Status { get; set; }
    public bool IsValid => Status == FileIntegrityStatus.Valid;
    public string RelativePath { get; set; }
    public string AbsolutePath { get; set; }
    public string? ExpectedSha256Hex { get; set; }
    public string? ActualSha256Hex { get; set; }
    public long ExpectedSizeBytes { get; set; }
    public long ActualSizeBytes { get; set; }
    public string? ErrorMessage { get; set; }
}
