/*
 * Describes one release in a version-2 update manifest as snake_case JSON: id, sequence number,
 * client version, channel, a publication time kept as a string, and the list of file entries,
 * which starts empty rather than null.
 */
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class UpdateManifestV2
{
    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; set; } = "2.0";

    [JsonPropertyName("release_id")]
    public string ReleaseId { get; set; }

    [JsonPropertyName("release_sequence")]
    public long ReleaseSequence { get; set; }

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; }

    /// <summary>
    /// Defaults to "0.2.0" when the key is absent; it is kept as a string and not parsed here.
    /// </summary>
    [JsonPropertyName("min_launcher_version")]
    public string MinLauncherVersion { get; set; } = "0.2.0";

    [JsonPropertyName("channel")]
    public string Channel { get; set; } = "release";

    /// <summary>
    /// This and EstimatedDownloadBytes are left out of serialized output when null, so a manifest
    /// written without them has no such keys.
    /// </summary>
    [JsonPropertyName("compatible_from")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? CompatibleFrom { get; set; }

    [JsonPropertyName("estimated_download_bytes")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public long? EstimatedDownloadBytes { get; set; }

    [JsonPropertyName("published_at_utc")]
    public string PublishedAtUtc { get; set; }

    [JsonPropertyName("files")]
    public List<ManifestFileItemV2> Files { get; set; } = new();
}
