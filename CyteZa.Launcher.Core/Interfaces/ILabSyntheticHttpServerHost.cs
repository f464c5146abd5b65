/*
 * Declares what a loopback lab HTTP host exposes: its server, port and addresses, a writable
 * signing key and key id, the profile and signed envelope currently deployed, and calls to
 * register files or deploy whole profiles. A separate group of Configure methods each set one kind
 * of transfer fault, and ResetFaultInjections is the shared counterpart. Implementations are
 * disposable, so the owner of a host must dispose of it.
 */
using System;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Core.Interfaces;

/// <summary>
/// Servidor HTTP sintético de laboratório: publica manifestos assinados e patches em loopback,
/// com injeção de falhas de transferência.
/// </summary>
public interface ILabSyntheticHttpServerHost : IDisposable
{
    LocalTestHttpServer Server { get; }
    int Port { get; }
    string BaseUrl { get; }
    string RootDirectory { get; }
    bool IsRunning { get; }
    /// <summary>
    /// SigningKey and KeyId are writable. EcdsaP256ManifestSecurityService trusts a key id other
    /// than its built-in lab id only after a key has been registered for it, so changing them needs
    /// a matching registration with the security service before manifests signed with them can
    /// validate.
    /// </summary>
    ECDsa SigningKey { get; set; }
    string KeyId { get; set; }
    SyntheticFixtureProfile? CurrentProfile { get; }
    UpdateManifestV2? CurrentDeployedManifest { get; }
    string? CurrentSignedEnvelopeJson { get; }
    string ManifestUrl { get; }
    string PatchesBaseUrl { get; }

    string GetFileUrl(string relativePath);
    void Start();
    void Stop();
    void RegisterKeyWithService(IManifestSecurityService securityService);
    void RegisterFile(string relativePath, byte[] content, bool writeToDisk = false);
    void RegisterFile(string relativePath, string textContent, bool writeToDisk = false);
    int SyncFromDisk(string? directory = null);
    void DeployProfile(SyntheticFixtureProfile profile, bool writeToDisk = true);
    /// <summary>
    /// Unlike the synchronous DeployProfile, this returns the deployed UpdateManifestV2. Both
    /// variants default to writing files to disk.
    /// </summary>
    Task<UpdateManifestV2> DeployProfileAsync(SyntheticFixtureProfile profile, bool writeToDisk = true, CancellationToken cancellationToken = default);
    void ConfigureETag(string etag);
    void ConfigureLastModified(DateTimeOffset lastModified);
    void ConfigureForce416(bool force);
    void ConfigureIgnoreRangeAndServe200(bool ignore);
    void ConfigureIncorrectRangeOffset(long? offset);
    void ConfigureIncorrectRangeTotal(long? total);
    void Configure206WithoutContentRange(bool enable);
    void ConfigureThrottle(int chunkDelayMs, int chunkSizeBytes = 4096);
    void ConfigureSimulatedAbort(long abortAfterBytes);
    void ConfigurePrematureEof(bool enable);
    void ConfigureDelayBeforeResponse(int delayMs);
    void ConfigureConnectionReset(bool enable);
    void ConfigureRedirect(string redirectUrl, int redirectCount = 1);
    void ResetFaultInjections();
}
