/*
 * Reports whether a relative path passed validation and is built through Safe or Unsafe. Safe sets
 * ViolationCode to "NONE" with an empty reason; Unsafe sets NormalizedRelativePath to empty and
 * HasReparsePointInAncestry to false, so those fields mean something only when IsSafe is true.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class PathValidationResult
{
    public bool IsSafe { get; set; }
    public string NormalizedRelativePath { get; set; }
    public string ViolationCode { get; set; }
    public string ViolationReason { get; set; }
    public bool HasReparsePointInAncestry { get; set; }

    public static PathValidationResult Safe(string normalizedPath, bool hasReparseAncestry = false) => new()
    {
        IsSafe = true,
        NormalizedRelativePath = normalizedPath,
        HasReparsePointInAncestry = hasReparseAncestry,
        ViolationCode = "NONE",
        ViolationReason = string.Empty
    };

    public static PathValidationResult Unsafe(string code, string reason) => new()
    {
        IsSafe = false,
        NormalizedRelativePath = string.Empty,
        HasReparsePointInAncestry = false,
        ViolationCode = code,
        ViolationReason = reason
    };
}
