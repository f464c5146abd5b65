/*
 * Describes one file entry of a version-2 update manifest: path, size, SHA-256, relative download
 * URL, a policy string defaulting to "official_strict", a Critical flag defaulting to true, and an
 * optional operation left out of output when null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class ManifestFileItemV2
{
    [JsonPropertyName("path")]
    public string Path { get; set; }

    [JsonPropertyName("size")]
    public long Size { get; set; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; set; }

    [JsonPropertyName("relative_url")]
    public string RelativeUrl { get; set; }

    [JsonPropertyName("policy")]
    public string Policy { get; set; } = "official_strict";

    [JsonPropertyName("critical")]
    public bool Critical { get; set; } = true;

    [JsonPropertyName("operation")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Operation { get; set; }
}
