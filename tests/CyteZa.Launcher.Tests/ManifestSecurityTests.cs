/*
 * Tests the ECDSA P-256 manifest security service: which signing keys it trusts, which manifest
 * contents it rejects and with what error codes, how a sequence equal to the local one is treated,
 * and whether the lab HTTP host serves a signed manifest and payloads that validate. Manifest
 * builds a one-file manifest at sequence 130, and a test can override its path or its minimum
 * launcher version. Validate runs the async validator synchronously against a local sequence that
 * defaults to 120. One test also checks that the host's synchronous DeployProfile does not wait on
 * the caller's synchronization context.
 */
using System.Security.Cryptography;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class ManifestSecurityTests
{
    /// <summary>
    /// Key id used to look up both the lab key and registered keys. Registering a key under this id
    /// replaces the lab key.
    /// </summary>
    private const string LabKid = "cyteza-lab-ecdsa-p256-2026";

    /// <summary>
    /// Each call makes a new service, so a key registered in one step does not carry over into
    /// another.
    /// </summary>
    private static EcdsaP256ManifestSecurityService NewService() => new(new ProtectedFilesPolicy(), new RealStreamingSha256Verifier(4));

    // The --prepare-internet-patch manifest: sequence 130 against a local 120, another channel.
    private static UpdateManifestV2 Manifest(string path = "Data/Local/Eng/patch_s21_test.bmd", string minLauncher = "0.5.0.0") => new()
    {
        ReleaseId = "rel_s21_autopatch_internet_lab",
        ReleaseSequence = 130,
        ClientVersion = "21.1.3.0-2D-INTERNET",
        MinLauncherVersion = minLauncher,
        PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
        Channel = "internet-lab",
        Files = new() { new ManifestFileItemV2 { Path = path, Size = 102400, Sha256 = new string('a', 64), Policy = "official_strict" } }
    };

    /// <summary>
    /// GetAwaiter().GetResult() rethrows the original exception rather than an AggregateException.
    /// </summary>
    private static ManifestValidationResult Validate(EcdsaP256ManifestSecurityService service, string envelope, long localSequence = 120) =>
        service.ValidateAndAuthenticateManifestAsync(envelope, new LocalReleaseState { SequenceId = localSequence }).GetAwaiter().GetResult();

    [Fact]
    public void GenerateAllLabManifests_AcceptsValidFixturesAndBlocksTamperAndDowngrade()
    {
        using var dir = new TempDir();
        var result = new SyntheticManifestGenerator().GenerateAllLabManifests(dir.Path);
        // ValidationSummary is used as the failure message, so the output names the fixture that
        // failed.
        Assert.True(result.AllValidationsPassed, string.Join("\n", result.ValidationSummary));
    }

    [Fact]
    public void Validation_TrustsOnlyTheLauncherLabKeyOrRegisteredKeys()
    {
        // With no registration the lab key the launcher keeps under <base>/lab/keys is trusted.
        var keysDir = Path.Combine(new LauncherPathResolver().BaseDirectory, "lab", "keys");
        // EnsureLabKeys returns both halves of the key. The public half is not needed here, and
        // the private half is disposed once it has signed.
        var (labPrivate, labPublic) = new SyntheticManifestGenerator().EnsureLabKeys(keysDir);
        labPublic.Dispose();
        string labSigned = NewService().SignManifestEnvelope(Manifest(), LabKid, labPrivate);
        labPrivate.Dispose();
        Assert.True(Validate(NewService(), labSigned).IsValid);

        // A key registered under the same id replaces the lab key.
        using var fresh = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var service = NewService();
        service.RegisterAuthorizedPublicKey(LabKid, fresh);
        // The lab-signed envelope now fails on its signature rather than as an unknown key,
        // because the id still resolves, but to the registered key.
        Assert.Equal("SIGNATURE_VERIFICATION_FAILED", Validate(service, labSigned).ErrorCode);
        Assert.True(Validate(service, service.SignManifestEnvelope(Manifest(), LabKid, fresh)).IsValid);
    }

    [Fact]
    public void Validation_RefusesUnknownKeyEscapingPathNewerLauncherAndAcceptsSameSequenceAsRevalidation()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var service = NewService();
        service.RegisterAuthorizedPublicKey(LabKid, key);

        // The key itself is registered, but the envelope names an unregistered id, so it is
        // rejected for the id.
        Assert.Equal("UNKNOWN_KEY_ID", Validate(service, service.SignManifestEnvelope(Manifest(), "cyteza-unknown-kid", key)).ErrorCode);
        // A traversal path is refused even in a correctly signed manifest.
        Assert.Equal("UNSAFE_FILE_PATH", Validate(service, service.SignManifestEnvelope(Manifest(path: "../outside/evil.dll"), LabKid, key)).ErrorCode);
        Assert.Equal("LAUNCHER_VERSION_TOO_OLD", Validate(service, service.SignManifestEnvelope(Manifest(minLauncher: "0.7.0"), LabKid, key)).ErrorCode);

        // A local sequence equal to the manifest's 130 is accepted and flagged as a revalidation
        // rather than refused; the default 120 is a plain upgrade.
        var same = Validate(service, service.SignManifestEnvelope(Manifest(), LabKid, key), localSequence: 130);
        Assert.True(same.IsValid && same.IsIdempotentRevalidation);
    }

    [Fact]
    public void LabServerHost_DeployProfile_ReturnsOnAThreadWhoseContextIsBlocked()
    {
        using var dir = new TempDir();
        using var host = new LabSyntheticHttpServerHost(dir.Path);
        // Runs on its own thread so the test can time out through Join instead of hanging if
        // DeployProfile deadlocks.
        var caller = new Thread(() =>
        {
            // Like a UI thread blocked in the call: nothing posted to its context ever runs.
            SynchronizationContext.SetSynchronizationContext(new BlockedContext());
            host.DeployProfile(SyntheticFixtureProfile.Small, writeToDisk: false);
        }) { IsBackground = true };
        caller.Start();

        // If Join returns false, DeployProfile was still waiting on a continuation posted to the
        // blocked context.
        Assert.True(caller.Join(TimeSpan.FromSeconds(30)));
        Assert.NotNull(host.CurrentDeployedManifest);
    }

    private sealed class BlockedContext : SynchronizationContext
    {
        /// <summary>
        /// Post drops every callback, so a continuation inside DeployProfile that resumes on the
        /// captured context would never run.
        /// </summary>
        public override void Post(SendOrPostCallback d, object? state) { }
    }

    [Fact]
    public async Task LabServerHost_ServesSignedManifestOverLoopbackThatValidates()
    {
        using var dir = new TempDir();
        using var host = new LabSyntheticHttpServerHost(dir.Path);
        var manifest = await host.DeployProfileAsync(SyntheticFixtureProfile.Small, writeToDisk: false);
        host.Start();
        using var http = new HttpClient();
        string envelope = await http.GetStringAsync(host.ManifestUrl);

        var service = NewService();
        // Registration makes the service trust the key the host signs with.
        host.RegisterKeyWithService(service);
        var result = Validate(service, envelope, localSequence: 200);

        Assert.True(result.IsValid, result.ErrorMessage);
        Assert.Equal(manifest.Files.Count, result.ValidatedFileCount);
        var entry = result.AuthenticatedManifest!.Files[0];
        // Files are served under a patches/ prefix. Hashing the downloaded bytes and comparing
        // them as lowercase hex ties the authenticated entry to what the server actually sends.
        byte[] payload = await http.GetByteArrayAsync(host.GetFileUrl("patches/" + entry.Path));
        Assert.Equal(entry.Sha256, Convert.ToHexString(SHA256.HashData(payload)).ToLowerInvariant());
    }
}
