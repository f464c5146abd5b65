/*
 * Persists which release is installed locally, as snake_case JSON. Several properties are aliases
 * over one backing value: ReleaseSequence is excluded from JSON, while applied_sequence,
 * last_verified_key_id and applied_at_utc are written as extra keys that read and write
 * SequenceId, KeyId and AppliedDateUtc.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class LocalReleaseState
{
    [JsonPropertyName("release_id")]
    public string ReleaseId { get; set; } = string.Empty;

    [JsonPropertyName("client_version")]
    public string ClientVersion { get; set; } = "21.1.2.0";

    [JsonPropertyName("sequence_id")]
    public long SequenceId { get; set; }

    [JsonIgnore]
    public long ReleaseSequence { get => SequenceId; set => SequenceId = value; }

    [JsonPropertyName("is_installed_completed")]
    public bool IsInstalledCompleted { get; set; }

    [JsonPropertyName("key_id")]
    public string KeyId { get; set; } = string.Empty;

    [JsonPropertyName("channel_id")]
    public string ChannelId { get; set; } = "release";

    [JsonPropertyName("applied_date_utc")]
    public string AppliedDateUtc { get; set; } = string.Empty;

    /// <summary>
    /// On write, sequence_id and applied_sequence always carry the same number; a document holding
    /// both with different values leaves only one in effect after loading.
    /// </summary>
    [JsonPropertyName("applied_sequence")]
    public long AppliedSequence { get => SequenceId; set => SequenceId = value; }

    [JsonPropertyName("last_verified_key_id")]
    public string LastVerifiedKeyId { get => KeyId; set => KeyId = value; }

    [JsonPropertyName("applied_at_utc")]
    public string AppliedAtUtc { get => AppliedDateUtc; set => AppliedDateUtc = value; }
}
