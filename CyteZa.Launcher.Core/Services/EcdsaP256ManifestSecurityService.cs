/*
 * Signs a manifest by serializing it to compact JSON, hashing and signing those UTF-8 bytes, and
 * wrapping hash, signature, key id and manifest in an indented envelope. Validation repeats the
 * same serialization on the received manifest, so signing and checking agree only while both sides
 * serialize the model identically. It then checks, in order, shape, schema and algorithm, key
 * trust, the canonical hash, the signature, launcher version, release sequence and every file path
 * and policy, stopping at the first failure with its error code. Trusted public keys live in one
 * dictionary that registration and lookup share under a single lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Assina e autentica envelopes de manifesto V2 com ECDSA P-256 / SHA-256.
/// Confia apenas nas chaves registradas e na chave pública de laboratório que o próprio launcher
/// mantém em lab/keys (kid cyteza-lab-ecdsa-p256-2026); não existe chave de produção embutida.
/// </summary>
public sealed class EcdsaP256ManifestSecurityService : IManifestSecurityService
{
    private const string LabKeyId = "cyteza-lab-ecdsa-p256-2026";
    private const string SupportedAlgorithm = "ECDSA_P256_SHA256";

    private static readonly JsonSerializerOptions EnvelopeJsonOptions = new() { WriteIndented = true };

    private readonly IProtectedFilesPolicy _protectedFilesPolicy;
    private readonly ISha256Verifier? _sha256Verifier;
    private readonly LauncherPathResolver _pathResolver = new();
    /// <summary>
    /// Ordinal keys make key ids case-sensitive. Entries come from RegisterAuthorizedPublicKey or
    /// from the lazily loaded lab key, and they are never removed.
    /// </summary>
    private readonly Dictionary<string, ECDsa> _authorizedKeys = new(StringComparer.Ordinal);
    private readonly object _keysLock = new();

    public EcdsaP256ManifestSecurityService(IProtectedFilesPolicy protectedFilesPolicy, ISha256Verifier? sha256Verifier)
    {
        // The hash verifier may be null; ComputeSha256Hex then hashes with SHA256 directly.
        _protectedFilesPolicy = protectedFilesPolicy ?? throw new ArgumentNullException(nameof(protectedFilesPolicy));
        _sha256Verifier = sha256Verifier;
    }

    /// <summary>
    /// Only the public part of the key is kept, so the caller may dispose its instance. A key
    /// registered under the lab key id replaces the lab key read from disk.
    /// </summary>
    public void RegisterAuthorizedPublicKey(string keyId, ECDsa key)
    {
        // Exporting without private parameters works for both a full key pair and a public-only
        // key.
        var publicOnly = ECDsa.Create(key.ExportParameters(includePrivateParameters: false));
        lock (_keysLock)
        {
            // The indexer overwrites, so registering the same id twice keeps the last key.
            _authorizedKeys[keyId] = publicOnly;
        }
    }

    public string SignManifestEnvelope(UpdateManifestV2 manifest, string keyId, ECDsa privateKey)
    {
        // The same bytes feed both the hash field and the signature, so a verifier can check
        // either one against a single re-serialization.
        byte[] payload = Encoding.UTF8.GetBytes(CanonicalizeManifest(manifest));
        var envelope = new SignedManifestEnvelopeV2
        {
            KeyId = keyId,
            PayloadCanonicalSha256 = ComputeSha256Hex(payload),
            SignatureBase64 = Convert.ToBase64String(privateKey.SignData(payload, HashAlgorithmName.SHA256)),
            Manifest = manifest
        };
        return JsonSerializer.Serialize(envelope, EnvelopeJsonOptions);
    }

    /// <summary>
    /// Compact JSON of the manifest in declaration order; the envelope indentation is not part of
    /// the signed text.
    /// </summary>
    public string CanonicalizeManifest(UpdateManifestV2 manifest) => JsonSerializer.Serialize(manifest);

    public Task<ManifestValidationResult> ValidateAndAuthenticateManifestAsync(string rawEnvelopeJson, LocalReleaseState localState, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Validate(rawEnvelopeJson, localState, cancellationToken));
    }

    private ManifestValidationResult Validate(string rawEnvelopeJson, LocalReleaseState localState, CancellationToken cancellationToken)
    {
        SignedManifestEnvelopeV2? envelope;
        try
        {
            // A JSON literal null deserializes to null rather than throwing, and the next check
            // catches it.
            envelope = JsonSerializer.Deserialize<SignedManifestEnvelopeV2>(rawEnvelopeJson);
        }
        catch (JsonException ex)
        {
            return ManifestValidationResult.Failure("MANIFEST_MALFORMED", "Envelope de manifesto com JSON inválido: " + ex.Message);
        }

        if (envelope?.Manifest?.Files == null || string.IsNullOrWhiteSpace(envelope.KeyId) || string.IsNullOrWhiteSpace(envelope.SignatureBase64))
        {
            return ManifestValidationResult.Failure("MANIFEST_MALFORMED", "Envelope de manifesto incompleto (manifest, files, key_id ou signature_base64 ausente).");
        }

        var manifest = envelope.Manifest;
        // Envelope and inner manifest must both carry the supported schema version; a mismatch in
        // either one rejects the whole envelope.
        if (envelope.SchemaVersion != LauncherVersionInfo.SupportedManifestSchemaVersion ||
            manifest.SchemaVersion != LauncherVersionInfo.SupportedManifestSchemaVersion ||
            envelope.Algorithm != SupportedAlgorithm)
        {
            return ManifestValidationResult.Failure("UNSUPPORTED_SCHEMA_OR_ALGORITHM", $"Schema '{envelope.SchemaVersion}'/'{manifest.SchemaVersion}' ou algoritmo '{envelope.Algorithm}' não suportado.");
        }

        if (!TryGetAuthorizedKey(envelope.KeyId, out var publicKey))
        {
            return ManifestValidationResult.Failure("UNKNOWN_KEY_ID", $"Chave de assinatura não autorizada: '{envelope.KeyId}'.");
        }

        // The payload is rebuilt from the deserialized manifest, not taken from the raw text, so
        // fields the model does not map are neither hashed nor signed.
        byte[] payload = Encoding.UTF8.GetBytes(CanonicalizeManifest(manifest));
        // The comparison ignores case, so an uppercase hex field still matches the lowercase hex
        // of the fallback hash.
        if (!string.Equals(ComputeSha256Hex(payload), envelope.PayloadCanonicalSha256, StringComparison.OrdinalIgnoreCase))
        {
            return ManifestValidationResult.Failure("CANONICAL_HASH_MISMATCH", "O hash canônico do manifesto não confere com payload_canonical_sha256.");
        }

        bool signatureValid;
        try
        {
            // A signature field that is not valid base64 throws FormatException, which is treated
            // as a failed signature rather than let escape.
            signatureValid = publicKey.VerifyData(payload, Convert.FromBase64String(envelope.SignatureBase64), HashAlgorithmName.SHA256);
        }
        catch (FormatException)
        {
            signatureValid = false;
        }
        if (!signatureValid)
        {
            return ManifestValidationResult.Failure("SIGNATURE_VERIFICATION_FAILED", $"Assinatura ECDSA P-256 inválida para a chave '{envelope.KeyId}'.");
        }

        if (!LauncherVersionInfo.IsCompatibleWithMinLauncherVersion(manifest.MinLauncherVersion))
        {
            return ManifestValidationResult.Failure("LAUNCHER_VERSION_TOO_OLD", $"O manifesto exige launcher {manifest.MinLauncherVersion}; versão atual {LauncherVersionInfo.FunctionalVersionString}.");
        }

        // Equal sequences pass. With a local SequenceId of 5, release 4 is blocked, release 5
        // succeeds as idempotent and release 6 succeeds as a new release.
        if (manifest.ReleaseSequence < localState.SequenceId)
        {
            return ManifestValidationResult.Failure("DOWNGRADE_ATTEMPT_BLOCKED", $"Sequência de release {manifest.ReleaseSequence} inferior à sequência local {localState.SequenceId}.");
        }

        // File paths are judged against the launcher's client working directory, not against any
        // folder a caller later applies the manifest to.
        string clientRoot = _pathResolver.ClientWorkingDirectory;
        foreach (var file in manifest.Files)
        {
            // Cancellation is observed only here, once per file; every earlier step runs to
            // completion.
            cancellationToken.ThrowIfCancellationRequested();
            var pathCheck = _protectedFilesPolicy.ValidateRelativePathSafety(clientRoot, file.Path);
            if (!pathCheck.IsSafe)
            {
                return ManifestValidationResult.Failure("UNSAFE_FILE_PATH", $"Caminho inseguro no manifesto: '{file.Path}' ({pathCheck.ViolationCode}: {pathCheck.ViolationReason}).");
            }
            if (!_protectedFilesPolicy.IsManifestPolicyAllowed(file.Path, file.Policy))
            {
                return ManifestValidationResult.Failure("FILE_POLICY_NOT_ALLOWED", $"Política '{file.Policy}' não permitida para '{file.Path}'.");
            }
        }

        return ManifestValidationResult.Success(envelope.KeyId, manifest.Files.Count, manifest, isIdempotent: manifest.ReleaseSequence == localState.SequenceId);
    }

    /// <summary>
    /// The lab public key is read from lab/keys under the launcher base directory the first time
    /// it is needed, so a key pair created after construction is still found.
    /// </summary>
    private bool TryGetAuthorizedKey(string keyId, out ECDsa key)
    {
        lock (_keysLock)
        {
            if (_authorizedKeys.TryGetValue(keyId, out key!))
            {
                return true;
            }

            string labPublicKeyPath = Path.Combine(_pathResolver.BaseDirectory, "lab", "keys", SyntheticManifestGenerator.PublicKeyFileName);
            // Only the fixed lab id falls back to disk. Any other unregistered id fails without
            // touching the file system, and a missing lab file also fails.
            if (keyId != LabKeyId || !File.Exists(labPublicKeyPath))
            {
                return false;
            }

            key = ECDsa.Create();
            key.ImportFromPem(File.ReadAllText(labPublicKeyPath));
            // The parsed key is cached, so a later change to the PEM file is not reread by this
            // instance.
            _authorizedKeys[keyId] = key;
            return true;
        }
    }

    /// <summary>
    /// Signing and validation both use this, so the hash format is the same on each side. A
    /// verifier that returns null also falls back to the built-in hash.
    /// </summary>
    private string ComputeSha256Hex(byte[] data) =>
        _sha256Verifier?.ComputeSha256Hex(data) ?? Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
