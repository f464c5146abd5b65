/*
 * Wraps a version-2 manifest with signature metadata as snake_case JSON. Schema version and
 * algorithm label default to "2.0" and "ECDSA_P256_SHA256", alongside key id, payload SHA-256 and
 * Base64 signature strings; no verification happens in this type.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class SignedManifestEnvelopeV2
{
    [JsonPropertyName("schema_version")]
    public string SchemaVersion { get; set; } = "2.0";

    [JsonPropertyName("algorithm")]
    public string Algorithm { get; set; } = "ECDSA_P256_SHA256";

    [JsonPropertyName("key_id")]
    public string KeyId { get; set; }

    [JsonPropertyName("payload_canonical_sha256")]
    public string PayloadCanonicalSha256 { get; set; }

    [JsonPropertyName("signature_base64")]
    public string SignatureBase64 { get; set; }

    [JsonPropertyName("manifest")]
    public UpdateManifestV2 Manifest { get; set; }
}
