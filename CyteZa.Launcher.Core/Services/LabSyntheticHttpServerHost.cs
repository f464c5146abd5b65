/*
 * Runs a local test HTTP server that serves generated client files and a signed manifest, with
 * switches that make the server misbehave on purpose. The constructor settles a root folder,
 * attaches it to the server and creates a fresh signing key. DeployProfileAsync then builds seeded
 * payloads, registers them under "patches/", signs a manifest with that key and serves it as
 * "manifest.json". A client's security service can check that signature only after
 * RegisterKeyWithService gives it the same key. Registered files live in the server's memory, are
 * optionally mirrored to the root folder, and SyncFromDisk can load them back.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Host central do servidor sintético local para sandboxes de laboratório.
/// Mantém estado do perfil gerado, provê fixtures assinadas (ECDSA P-256),
/// injeção determinística de falhas e sincronização opcional em disco em lab/http-server.
/// </summary>
public sealed class LabSyntheticHttpServerHost : ILabSyntheticHttpServerHost, IDisposable
{
    private readonly LocalTestHttpServer _server;
    private readonly string _rootDirectory;
    /// <summary>
    /// Taken around writes of the Current* properties. CurrentProfile is written in one
    /// acquisition, and the manifest with its envelope in a later one.
    /// </summary>
    private readonly object _syncLock = new();

    public LocalTestHttpServer Server => _server;
    public int Port => _server.Port;
    public string BaseUrl => _server.BaseUrl;
    public string RootDirectory => _rootDirectory;
    public bool IsRunning => _server.IsListening;
    /// <summary>
    /// Settable, so a test can swap keys. The constructor creates one, and Dispose disposes
    /// whichever key is set at that time.
    /// </summary>
    public ECDsa SigningKey { get; set; }
    /// <summary>
    /// The signature and the key registration must share this identifier. Changing it after
    /// RegisterKeyWithService leaves the service holding the key under the old value.
    /// </summary>
    public string KeyId { get; set; } = "cyteza-lab-ecdsa-p256-2026";
    public SyntheticFixtureProfile? CurrentProfile { get; private set; }
    public UpdateManifestV2? CurrentDeployedManifest { get; private set; }
    public string? CurrentSignedEnvelopeJson { get; private set; }

    public string ManifestUrl => GetFileUrl("manifest.json");
    public string PatchesBaseUrl => GetFileUrl("patches/");

    public string GetFileUrl(string relativePath)
    {
        return _server.GetFileUrl(relativePath);
    }

    /// <summary>
    /// Root folder precedence: an explicit path made absolute; else the first ancestor of the
    /// application base holding the solution file or a lab/http-server folder; else lab/http-server
    /// under the path resolver's base. A passed-in server is reused, otherwise one is created on
    /// the given port, and either way its physical root is set to this folder.
    /// </summary>
    public LabSyntheticHttpServerHost(string? rootDirectory = null, int port = 0, LocalTestHttpServer? server = null)
    {
        if (!string.IsNullOrWhiteSpace(rootDirectory))
        {
            _rootDirectory = Path.GetFullPath(rootDirectory);
        }
        else
        {
            // Procura a raiz do repositório CyteZa subindo diretórios a partir da pasta base
            string currentDir = AppDomain.CurrentDomain.BaseDirectory;
            string? foundRoot = null;
            // Walks up one level at a time and stops at the filesystem root, where GetParent
            // returns null. For example, a base of C:\repo\src\bin\Debug reaches C:\repo if the
            // solution file is there, giving C:\repo\lab\http-server.
            while (!string.IsNullOrEmpty(currentDir))
            {
                if (File.Exists(Path.Combine(currentDir, "CyteZa.Launcher.sln")) ||
                    Directory.Exists(Path.Combine(currentDir, "lab", "http-server")))
                {
                    foundRoot = currentDir;
                    break;
                }
                var parent = Directory.GetParent(currentDir);
                if (parent == null) break;
                currentDir = parent.FullName;
            }

            if (!string.IsNullOrEmpty(foundRoot))
            {
                _rootDirectory = Path.Combine(foundRoot, "lab", "http-server");
            }
            else
            {
                // Fallback para LauncherPathResolver
                var resolver = new LauncherPathResolver(null);
                _rootDirectory = Path.Combine(resolver.BaseDirectory, "lab", "http-server");
            }
        }

        try
        {
            // A creation failure is ignored. In-memory registration still works; only the disk
            // copies depend on this folder.
            if (!Directory.Exists(_rootDirectory))
            {
                Directory.CreateDirectory(_rootDirectory);
            }
        }
        catch
        {
            // Falha controlada: apenas não sincronizar em disco
        }

        _server = server ?? new LocalTestHttpServer(port);
        _server.PhysicalRootDirectory = _rootDirectory;

        // Inicializar chave de assinatura efêmera ECDSA P-256
        SigningKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
    }

    public void Start()
    {
        // Calling Start on a server that is already listening does nothing.
        if (!_server.IsListening)
        {
            _server.Start();
        }
    }

    public void Stop()
    {
        _server.Stop();
    }

    /// <summary>
    /// Only an EcdsaP256ManifestSecurityService receives the key. Any other service type, or a null
    /// key, is left unchanged without error.
    /// </summary>
    public void RegisterKeyWithService(IManifestSecurityService securityService)
    {
        if (securityService is EcdsaP256ManifestSecurityService ecdsaSvc && SigningKey != null)
        {
            ecdsaSvc.RegisterAuthorizedPublicKey(KeyId, SigningKey);
        }
    }

    /// <summary>
    /// The file is always registered in memory, and the disk copy is extra. Leading slashes are
    /// stripped and forward slashes converted, so on Windows "/patches/Data/x.bmd" is written to
    /// root\patches\Data\x.bmd.
    /// </summary>
    public void RegisterFile(string relativePath, byte[] content, bool writeToDisk = false)
    {
        if (string.IsNullOrWhiteSpace(relativePath)) throw new ArgumentNullException(nameof(relativePath));
        if (content == null) throw new ArgumentNullException(nameof(content));

        _server.RegisterFile(relativePath, content);

        if (writeToDisk && !string.IsNullOrWhiteSpace(_rootDirectory))
        {
            var safeRelative = relativePath.TrimStart('/').Replace('/', Path.DirectorySeparatorChar);
            var fullPath = Path.Combine(_rootDirectory, safeRelative);
            var dir = Path.GetDirectoryName(fullPath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllBytes(fullPath, content);
        }
    }

    public void RegisterFile(string relativePath, string textContent, bool writeToDisk = false)
    {
        // A null string registers an empty file.
        var bytes = Encoding.UTF8.GetBytes(textContent ?? string.Empty);
        RegisterFile(relativePath, bytes, writeToDisk);
    }

    /// <summary>
    /// Loads every file under the folder, recursively, into memory only, keyed by its relative path
    /// with forward slashes; root\patches\main.exe becomes "patches/main.exe". Returns how many
    /// were registered, or 0 when the folder does not exist.
    /// </summary>
    public int SyncFromDisk(string? directory = null)
    {
        var searchDir = string.IsNullOrWhiteSpace(directory) ? _rootDirectory : Path.GetFullPath(directory);
        if (!Directory.Exists(searchDir)) return 0;

        var files = Directory.GetFiles(searchDir, "*", SearchOption.AllDirectories);
        int count = 0;
        foreach (var file in files)
        {
            var relative = Path.GetRelativePath(searchDir, file).Replace('\\', '/');
            var bytes = File.ReadAllBytes(file);
            _server.RegisterFile(relative, bytes);
            count++;
        }

        return count;
    }

    public void DeployProfile(SyntheticFixtureProfile profile, bool writeToDisk = true)
    {
        // Blocks the calling thread until the deployment finishes. GetResult rethrows the original
        // exception rather than an AggregateException.
        DeployProfileAsync(profile, writeToDisk).GetAwaiter().GetResult();
    }

    /// <summary>
    /// CurrentProfile is updated before anything else. An unsupported profile or a later exception
    /// therefore leaves it changed, while CurrentDeployedManifest and CurrentSignedEnvelopeJson
    /// keep the previous deployment.
    /// </summary>
    public async Task<UpdateManifestV2> DeployProfileAsync(SyntheticFixtureProfile profile, bool writeToDisk = true, CancellationToken cancellationToken = default)
    {
        lock (_syncLock)
        {
            CurrentProfile = profile;
        }

        // Preparar arquivos do perfil
        var items = new System.Collections.Generic.List<ManifestFileItemV2>();
        // Keys are case-insensitive, so two payload paths differing only by case would collapse
        // into one entry.
        var payloadMap = new System.Collections.Generic.Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

        string releaseId;
        long sequence;
        string clientVersion;

        // Each profile fixes its release id, sequence number and client version. Redeploying the
        // same profile therefore yields the same values and file hashes, apart from the publish
        // time.
        switch (profile)
        {
            case SyntheticFixtureProfile.Small:
                releaseId = "rel_lab_synthetic_small_v030";
                sequence = 201;
                clientVersion = "21.1.2.0-small";
                PopulateSmallProfilePayloads(payloadMap);
                break;
            case SyntheticFixtureProfile.Standard:
                releaseId = "rel_lab_synthetic_standard_v030";
                sequence = 202;
                clientVersion = "21.1.2.1-std";
                PopulateStandardProfilePayloads(payloadMap);
                break;
            case SyntheticFixtureProfile.Stress:
                releaseId = "rel_lab_synthetic_stress_v030";
                sequence = 203;
                clientVersion = "21.1.2.2-stress";
                PopulateStressProfilePayloads(payloadMap);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(profile), profile, "Perfil sintético não suportado.");
        }

        using var sha256 = SHA256.Create();
        foreach (var kvp in payloadMap)
        {
            // Checked once per file. Cancelling mid-loop leaves the earlier files registered under
            // "patches/" while no new manifest is published.
            cancellationToken.ThrowIfCancellationRequested();

            var relPath = kvp.Key;
            var content = kvp.Value;

            // Lowercase hex SHA-256 of the exact bytes being served, so each manifest entry
            // matches what a client downloads from the patches path.
            var hashHex = Convert.ToHexString(sha256.ComputeHash(content)).ToLowerInvariant();

            items.Add(new ManifestFileItemV2
            {
                Path = relPath,
                Size = content.Length,
                Sha256 = hashHex,
                Policy = "official_strict"
            });

            // Registrar na patches directory do servidor
            var patchRelPath = "patches/" + relPath.Replace('\\', '/');
            // Each file is served at "patches/" plus its path with backslashes turned to forward
            // slashes. The manifest lists the path without that prefix.
            RegisterFile(patchRelPath, content, writeToDisk);
        }

        var manifest = new UpdateManifestV2
        {
            SchemaVersion = "2.0",
            ReleaseId = releaseId,
            ReleaseSequence = sequence,
            ClientVersion = clientVersion,
            PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            Files = items
        };

        // Assinar envelope ECDSA P-256 seguro
        var securityService = new EcdsaP256ManifestSecurityService(new ProtectedFilesPolicy(), new RealStreamingSha256Verifier(4));
        // A signing service is created fresh for each deployment and uses the SigningKey and KeyId
        // current at this moment.
        securityService.RegisterAuthorizedPublicKey(KeyId, SigningKey!);

        string signedEnvelopeJson = securityService.SignManifestEnvelope(manifest, KeyId, SigningKey!);

        // Registrar envelope assinado como manifest.json
        RegisterFile("manifest.json", signedEnvelopeJson, writeToDisk);

        // Both are published together, and only after signing and registering manifest.json
        // succeed.
        lock (_syncLock)
        {
            CurrentDeployedManifest = manifest;
            CurrentSignedEnvelopeJson = signedEnvelopeJson;
        }

        // Without this the method would complete synchronously. It adds one asynchronous step
        // after all the work is done, continuing on the thread pool rather than on the caller's
        // context, so the blocking DeployProfile cannot deadlock on a UI thread.
        await Task.CompletedTask.ConfigureAwait(ConfigureAwaitOptions.ForceYielding);

        return manifest;
    }

    private static void PopulateSmallProfilePayloads(System.Collections.Generic.Dictionary<string, byte[]> map)
    {
        // Small profile: three files, namely a 16 KiB buffer, a short XML config and a 64 KiB
        // buffer.
        map["Data/Local/ServerList.bmd"] = GenerateDeterministicBuffer(16384, 101);
        map["Config/launcher_settings.xml"] = Encoding.UTF8.GetBytes("<MuConfig><Resolution Width=\"1920\" Height=\"1080\" /><WindowMode Value=\"1\" /></MuConfig>");
        map["main.exe"] = GenerateDeterministicBuffer(64 * 1024, 102);
    }

    /// <summary>
    /// Standard profile: six seeded buffers from 64 KiB to 512 KiB, 1344 KiB in total.
    /// </summary>
    private static void PopulateStandardProfilePayloads(System.Collections.Generic.Dictionary<string, byte[]> map)
    {
        map["Data/Local/ServerList.bmd"] = GenerateDeterministicBuffer(64 * 1024, 201);
        map["Data/World1/TerrainLight.att"] = GenerateDeterministicBuffer(256 * 1024, 202);
        map["Data/Skill/Skill.bmd"] = GenerateDeterministicBuffer(128 * 1024, 203);
        map["Data/Item/Item.bmd"] = GenerateDeterministicBuffer(128 * 1024, 204);
        map["main.exe"] = GenerateDeterministicBuffer(512 * 1024, 205);
        map["Mu.exe"] = GenerateDeterministicBuffer(256 * 1024, 206);
    }

    /// <summary>
    /// Stress profile: 13 files, made of 2 MiB, 3 MiB and 4 MiB buffers plus ten 64 KiB item files.
    /// These are named Item_01 to Item_10 and use seeds 311 to 320.
    /// </summary>
    private static void PopulateStressProfilePayloads(System.Collections.Generic.Dictionary<string, byte[]> map)
    {
        map["Data/Sound/Ambient.mp3"] = GenerateDeterministicBuffer(2 * 1024 * 1024, 301);
        map["Data/World1/TerrainHeight.ozb"] = GenerateDeterministicBuffer(3 * 1024 * 1024, 302);
        map["main.exe"] = GenerateDeterministicBuffer(4 * 1024 * 1024, 303);
        for (int i = 1; i <= 10; i++)
        {
            map[$"Data/Item/Item_{i:D2}.bmd"] = GenerateDeterministicBuffer(64 * 1024, 310 + i);
        }
    }

    /// <summary>
    /// A fixed seed and size give the same bytes on every run under the same runtime. This keeps
    /// each manifest hash stable for a given profile.
    /// </summary>
    private static byte[] GenerateDeterministicBuffer(int sizeBytes, int seed)
    {
        var buffer = new byte[sizeBytes];
        var random = new Random(seed);
        random.NextBytes(buffer);
        return buffer;
    }

    /// <summary>
    /// Each Configure method only sets the matching switch on the server; how a switch changes
    /// responses is decided there.
    /// </summary>
    public void ConfigureETag(string etag)
    {
        _server.SimulateETag = etag;
    }

    public void ConfigureLastModified(DateTimeOffset lastModified)
    {
        _server.SimulateLastModified = lastModified;
    }

    public void ConfigureForce416(bool force)
    {
        _server.SimulateForce416 = force;
    }

    public void ConfigureIgnoreRangeAndServe200(bool ignore)
    {
        _server.IgnoreRangeHeaderAndServe200 = ignore;
    }

    public void ConfigureIncorrectRangeOffset(long? offset)
    {
        _server.SimulateIncorrectRangeOffset = offset;
    }

    public void ConfigureIncorrectRangeTotal(long? total)
    {
        _server.SimulateIncorrectRangeTotal = total;
    }

    public void Configure206WithoutContentRange(bool enable)
    {
        _server.Simulate206WithoutContentRange = enable;
    }

    /// <summary>
    /// When only a delay is given, the chunk size defaults to 4096 bytes.
    /// </summary>
    public void ConfigureThrottle(int chunkDelayMs, int chunkSizeBytes = 4096)
    {
        _server.ThrottleChunkDelayMs = chunkDelayMs;
        _server.ThrottleChunkSizeBytes = chunkSizeBytes;
    }

    public void ConfigureSimulatedAbort(long abortAfterBytes)
    {
        _server.SimulateAbortAfterBytes = abortAfterBytes;
    }

    public void ConfigurePrematureEof(bool enable)
    {
        _server.SimulatePrematureEof = enable;
    }

    public void ConfigureDelayBeforeResponse(int delayMs)
    {
        _server.SimulateDelayBeforeResponseMs = delayMs;
    }

    public void ConfigureConnectionReset(bool enable)
    {
        _server.SimulateConnectionReset = enable;
    }

    /// <summary>
    /// Unless told otherwise, the redirect is applied once, through a remaining count of 1.
    /// </summary>
    public void ConfigureRedirect(string redirectUrl, int redirectCount = 1)
    {
        _server.SimulateRedirectUrl = redirectUrl;
        _server.RedirectCountRemaining = redirectCount;
    }

    /// <summary>
    /// Returns every switch set by the Configure methods to its off value of zero, false or null.
    /// Registered files, the deployed manifest and the signing key are left as they are.
    /// </summary>
    public void ResetFaultInjections()
    {
        _server.SimulateAbortAfterBytes = 0;
        _server.IgnoreRangeHeaderAndServe200 = false;
        _server.SimulateForce416 = false;
        _server.Simulate206WithoutContentRange = false;
        _server.SimulateIncorrectRangeOffset = null;
        _server.SimulateIncorrectRangeTotal = null;
        _server.SimulatePrematureEof = false;
        _server.SimulateETag = null;
        _server.SimulateLastModified = null;
        _server.SimulateRedirectUrl = null;
        _server.RedirectCountRemaining = 0;
        _server.ThrottleChunkDelayMs = 0;
        _server.ThrottleChunkSizeBytes = 0;
        _server.SimulateDelayBeforeResponseMs = 0;
        _server.SimulateConnectionReset = false;
    }

    /// <summary>
    /// Stops listening before disposing the server, then disposes the current signing key.
    /// </summary>
    public void Dispose()
    {
        Stop();
        _server.Dispose();
        SigningKey?.Dispose();
    }
}
