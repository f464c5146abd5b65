/*
 * Reports the outcome of manifest validation through two factories: Success fills the key id, file
 * count and optional authenticated manifest, while Failure sets them to empty, zero and null with
 * AuthenticationMode None. FailureReason and AuthMode are aliases over ErrorMessage and
 * AuthenticationMode.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class ManifestValidationResult
{
    public bool IsValid { get; set; }
    public string? ErrorCode { get; set; }
    public string? ErrorMessage { get; set; }
    public string? FailureReason => ErrorMessage;
    public string VerifiedKeyId { get; set; }
    public int ValidatedFileCount { get; set; }
    public bool IsIdempotentRevalidation { get; set; }
    public bool IsCryptographicallyAuthenticated { get; set; }
    public SignatureAuthenticationMode AuthenticationMode { get; set; }
    public SignatureAuthenticationMode AuthMode { get => AuthenticationMode; set => AuthenticationMode = value; }
    public UpdateManifestV2? AuthenticatedManifest { get; set; }

    /// <summary>
    /// ErrorCode becomes "OK" and ErrorMessage holds a fixed status text chosen by isIdempotent, so
    /// ErrorMessage and FailureReason are non-null even on success. The cryptoAuth and mode
    /// defaults are independent; recording a non-cryptographic success needs both passed.
    /// </summary>
    public static ManifestValidationResult Success(string keyId, int count, UpdateManifestV2? manifest = null, bool cryptoAuth = true, SignatureAuthenticationMode mode = SignatureAuthenticationMode.CryptographicallyVerified, bool isIdempotent = false) => new()
    {
        IsValid = true,
        ErrorCode = "OK",
        ErrorMessage = isIdempotent
            ? "Mesma sequência de release ativa detectada: revalidação e reparo idempotentes acionados."
            : "Manifesto autenticado criptograficamente com sucesso (ECDSA P-256 / SHA-256).",
        VerifiedKeyId = keyId,
        ValidatedFileCount = count,
        IsCryptographicallyAuthenticated = cryptoAuth,
        AuthenticationMode = mode,
        AuthenticatedManifest = manifest,
        IsIdempotentRevalidation = isIdempotent
    };

    /// <summary>
    /// VerifiedKeyId becomes an empty string, not null.
    /// </summary>
    public static ManifestValidationResult Failure(string code, string message) => new()
    {
        IsValid = false,
        ErrorCode = code,
        ErrorMessage = message,
        VerifiedKeyId = string.Empty,
        ValidatedFileCount = 0,
        IsCryptographicallyAuthenticated = false,
        AuthenticationMode = SignatureAuthenticationMode.None,
        AuthenticatedManifest = null,
        IsIdempotentRevalidation = false
    };
}
