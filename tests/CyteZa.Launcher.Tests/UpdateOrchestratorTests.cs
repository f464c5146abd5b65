/*
 * Drives HttpRangeFileDownloader and RealUpdateOrchestrator against LocalTestHttpServer on
 * loopback, whose settable flags inject aborts, bad range replies, redirects, throttling and 416
 * answers. Download tests seed a partial staging file and check that the result either verifies
 * against the expected SHA-256 or fails. Rig builds a client folder, registers a P-256 signing key
 * and wires the orchestrator in LocalLab mode to the server's manifest.json and patches/ prefix.
 * Publish signs and serves a manifest, and tests compare file bytes, progress snapshots and
 * TreeSnapshot before and after each run.
 */
using System.Security.Cryptography;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class UpdateOrchestratorTests
{
    private static byte[] Bytes(int seed, int size) => TestData.Bytes(seed, size);

    private static string Sha(byte[] data) => TestData.Sha(data);

    /// <summary>
    /// The expected size and hash come from expected, which in the bad-payload case differs from
    /// what the server serves; simulateCorruption turns on the downloader's own corruption
    /// simulation.
    /// </summary>
    private static Task<DownloadResult> DownloadAsync(LocalTestHttpServer server, string staging, byte[] expected, bool simulateCorruption = false, string name = "f.bin") =>
        new HttpRangeFileDownloader(null, new AuthorizedOriginsPolicy(), new RealStreamingSha256Verifier(), null, enableSimulationCorruption: simulateCorruption)
            .DownloadFileWithRangeResumeAsync(new DownloadRequest
            {
                RelativePath = "Data/f.bin",
                SourceUri = server.GetFileUrl(name),
                StagingTargetFile = staging,
                ExpectedSizeBytes = expected.Length,
                ExpectedSha256Hex = Sha(expected)
            }, null!, CancellationToken.None);

    [Fact]
    public async Task Download_AbortedMidTransfer_ResumesFromThePartialWithTheRightHash()
    {
        using var dir = new TempDir();
        // The first transfer is cut after 150 000 of the 400 000 bytes.
        using var server = new LocalTestHttpServer(0) { SimulateAbortAfterBytes = 150_000 };
        byte[] payload = Bytes(1, 400_000);
        server.RegisterFile("f.bin", payload);
        server.Start();
        string staging = dir.Combine("f.bin");

        var aborted = await DownloadAsync(server, staging, payload);
        Assert.False(aborted.Succeeded);
        long partial = new FileInfo(staging).Length;
        // The partial file is kept for the resume: it holds at least one byte and is not complete.
        Assert.InRange(partial, 1, payload.Length - 1);

        server.SimulateAbortAfterBytes = 0;
        var resumed = await DownloadAsync(server, staging, payload);
        Assert.True(resumed.Succeeded, resumed.ErrorMessage);
        Assert.True(resumed.ResumedFromPartial);
        // Only the missing tail is fetched, so if 150 000 bytes had survived, 250 000 would be
        // transferred; the hash still covers the whole file.
        Assert.Equal(payload.Length - partial, resumed.BytesTransferred);
        Assert.Equal(Sha(payload), resumed.ComputedSha256Hex);
        Assert.Equal(payload, File.ReadAllBytes(staging));
    }

    [Theory]
    [InlineData("200-instead-of-206", true)]
    [InlineData("206-without-content-range", true)]
    [InlineData("wrong-range-offset", true)]
    [InlineData("wrong-range-total", true)]
    [InlineData("authorized-redirect", true)]
    [InlineData("simulated-corruption", true)]
    [InlineData("name-with-space-and-accent", true)]
    [InlineData("always-416", false)]
    [InlineData("unauthorized-redirect", false)]
    [InlineData("bad-payload", false)]
    public async Task Download_FromAPartialUnderServerFaults_EndsVerifiedOrFailsWithoutAStagedFile(string fault, bool succeeds)
    {
        using var dir = new TempDir();
        using var server = new LocalTestHttpServer(0);
        byte[] payload = Bytes(2, 100_000);
        byte[] expected = fault == "bad-payload" ? Bytes(3, payload.Length) : payload;
        string name = fault == "name-with-space-and-accent" ? "Tradução 01.bin" : "f.bin";
        // For authorized-redirect the file exists only as target.dat, so the request succeeds only
        // by following the redirect.
        server.RegisterFile(fault == "authorized-redirect" ? "target.dat" : name, payload);
        // Each fault sets one server flag; bad-payload and name-with-space-and-accent change the
        // expected bytes or the file name instead.
        switch (fault)
        {
            case "200-instead-of-206": server.IgnoreRangeHeaderAndServe200 = true; break;
            case "206-without-content-range": server.Simulate206WithoutContentRange = true; break;
            case "wrong-range-offset": server.SimulateIncorrectRangeOffset = 10; break;
            case "wrong-range-total": server.SimulateIncorrectRangeTotal = 9_999_999; break;
            case "authorized-redirect": server.RedirectCountRemaining = 1; break;
            case "always-416": server.SimulateForce416 = true; break;
            case "unauthorized-redirect": server.SimulateRedirectUrl = "http://updates.invalid/f.bin"; break;
        }
        server.Start();
        string staging = dir.Combine("f.bin");
        // Every case starts with the first 30 000 bytes already staged, so each download is a
        // resume attempt.
        File.WriteAllBytes(staging, payload[..30_000]);

        var result = await DownloadAsync(server, staging, expected, fault == "simulated-corruption", name);

        Assert.Equal(succeeds, result.Succeeded);
        // Successful cases must hold the full payload; failing ones must leave no staged file,
        // except the unauthorized redirect, where only the failure is checked.
        if (succeeds)
        {
            Assert.Equal(payload, File.ReadAllBytes(staging));
        }
        else if (fault != "unauthorized-redirect")
        {
            Assert.False(File.Exists(staging));
        }
    }

    [Fact]
    public void RedirectPolicy_ResolvesARelativeLocationAgainstTheOriginalUri()
    {
        var policy = new AuthorizedOriginsPolicy();
        var relative = new Uri("/patches/f.bin", UriKind.Relative);
        // The relative location takes the host of the original URI, so the same path is allowed
        // from loopback and refused from the other host.
        Assert.True(policy.IsRedirectAuthorized(new Uri("http://127.0.0.1:8080/f.bin"), relative));
        Assert.False(policy.IsRedirectAuthorized(new Uri("http://updates.invalid/f.bin"), relative));
    }

    /// <summary>
    /// Collects every progress snapshot; Report locks the list so that snapshots reported
    /// concurrently are not lost.
    /// </summary>
    private sealed class Snapshots : List<UpdateProgressSnapshot>, IProgress<UpdateProgressSnapshot>
    {
        public void Report(UpdateProgressSnapshot value) { lock (this) Add(value); }
    }

    /// <summary>
    /// Size and hash come from content, and the default policy is official_strict.
    /// </summary>
    private static ManifestFileItemV2 Item(string path, byte[] content, string policy = "official_strict") =>
        new() { Path = path, Size = content.Length, Sha256 = Sha(content), Policy = policy };

    /// <summary>
    /// A client folder, a loopback server with manifest.json and patches/, a registered key and the
    /// orchestrator as the self-tests build it (LocalLab mode).
    /// </summary>
    private sealed class Rig : IDisposable
    {
        /// <summary>
        /// The temporary folder holds the client root, the settings base and lab.log, and it is
        /// deleted last in Dispose.
        /// </summary>
        private readonly TempDir _dir = new();
        /// <summary>
        /// Manifests signed with this key verify because the constructor registers it under the
        /// same key id that Publish signs with.
        /// </summary>
        public readonly ECDsa Key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        public readonly LocalTestHttpServer Server = new(0);
        public readonly EcdsaP256ManifestSecurityService Security;
        public readonly RealUpdateOrchestrator Orchestrator;
        public readonly string Root;

        public Rig(params (string Path, byte[] Content)[] clientFiles)
        {
            Root = Directory.CreateDirectory(_dir.Combine("client")).FullName;
            foreach (var (path, content) in clientFiles)
            {
                // Client files are written before the orchestrator is built; the paths use forward
                // slashes and are joined to Root.
                Directory.CreateDirectory(System.IO.Path.GetDirectoryName(File(path))!);
                System.IO.File.WriteAllBytes(File(path), content);
            }
            var policy = new ProtectedFilesPolicy();
            var verifier = new RealStreamingSha256Verifier();
            Security = new EcdsaP256ManifestSecurityService(policy, verifier);
            Security.RegisterAuthorizedPublicKey("cyteza-lab-ecdsa-p256-2026", Key);
            // The resolver's base is the temporary folder and its client working directory is
            // Root, which is where the tests look for updated files.
            var resolver = new LauncherPathResolver(_dir.Path);
            resolver.SetClientWorkingDirectory(Root);
            var origins = new AuthorizedOriginsPolicy();
            // The same policy, verifier and origins policy are shared by security, download,
            // staging and orchestration; LocalLab mode reads manifest.json and downloads from the
            // patches/ prefix.
            Orchestrator = new RealUpdateOrchestrator(Security, verifier, new HttpRangeFileDownloader(null, origins, verifier), new TransactionalStagingManager(policy, verifier),
                policy, resolver, new PersistentReleaseStateStore(), new LabLogger(_dir.Combine("lab.log")),
                new UpdateServerEndpointConfiguration { Mode = UpdateVerificationMode.LocalLab, ManifestUrl = Server.GetFileUrl("manifest.json"), BaseDownloadUrl = Server.GetFileUrl("patches/") },
                origins);
            // The server starts at the end of setup, and tests still register files on it
            // afterwards.
            Server.Start();
        }

        public string File(string path) => System.IO.Path.Combine(Root, path);

        /// <summary>
        /// Each call re-registers manifest.json with a newly signed manifest, replacing the
        /// previous one; ReleaseId is derived from the sequence, so 120 gives rel_test_120.
        /// </summary>
        public void Publish(long sequence, params ManifestFileItemV2[] files) =>
            Server.RegisterFile("manifest.json", Security.SignManifestEnvelope(new UpdateManifestV2
            {
                ReleaseId = "rel_test_" + sequence,
                ReleaseSequence = sequence,
                ClientVersion = "21.1.2.0-TEST",
                PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
                Files = files.ToList()
            }, "cyteza-lab-ecdsa-p256-2026", Key));

        /// <summary>
        /// Lists every file under Root as path:hash, sorted, so two snapshots are equal only if no
        /// file was added, removed or changed.
        /// </summary>
        public string[] TreeSnapshot() => Directory.GetFiles(Root, "*", SearchOption.AllDirectories)
            .Select(f => f + ":" + Sha(System.IO.File.ReadAllBytes(f))).Order().ToArray();

        public void Dispose()
        {
            Server.Dispose();
            Key.Dispose();
            _dir.Dispose();
        }
    }

    private static readonly byte[] MainExe = Bytes(1001, 102_400);
    /// <summary>
    /// Marker is the content of LAB_CLIENT_MARKER.json, placed in the client for the first update
    /// test; the refusal test uses a client without it.
    /// </summary>
    private static readonly byte[] Marker = "{\"marker\":\"CYTEZA_SYNTHETIC_LAB_FIXTURE\"}"u8.ToArray();
    private static readonly byte[] OptionIni = "[Option]\r\nSoundOnOff=1\r\n"u8.ToArray();

    [Fact]
    public async Task Update_OfAMarkedSyntheticClient_DownloadsOnlyTheChangedFile_ThenRepairRestoresSameSizeCorruption()
    {
        byte[] oldText = Bytes(9999, 51_200), newText = Bytes(2002, 51_200), player = Bytes(3003, 81_920);
        using var rig = new Rig(("Main.exe", MainExe), ("Data/Local/Eng/text.bmd", oldText), ("Data/Player/player.bmd", player),
            ("Data/Sound/Option.ini", OptionIni), ("LAB_CLIENT_MARKER.json", Marker));
        // Only the changed file is served: fetching any other would fail the update.
        rig.Server.RegisterFile("patches/Data/Local/Eng/text.bmd", newText);
        // Main.exe and player.bmd match their local copies, and Option.ini is
        // seed_once_preserve_user with an existing local file, so only text.bmd needs downloading.
        rig.Publish(120, Item("Main.exe", MainExe), Item("Data/Local/Eng/text.bmd", newText), Item("Data/Player/player.bmd", player),
            Item("Data/Sound/Option.ini", Bytes(5, 52), "seed_once_preserve_user"));
        var progress = new Snapshots();

        Assert.True(await rig.Orchestrator.CheckAndApplyUpdatesAsync(progress));

        Assert.Equal(newText, File.ReadAllBytes(rig.File("Data/Local/Eng/text.bmd")));
        // While downloading, play is disabled and the operation is marked active; the last
        // ApplyingUpdate snapshot shows 100% with one of one file done.
        Assert.Contains(progress, s => s.State == LauncherUpdateState.Downloading && s.Percentage > 0 && s.IsActiveOperation && !s.IsPlayEnabled);
        var applied = progress.Last(s => s.State == LauncherUpdateState.ApplyingUpdate);
        Assert.Equal((100.0, 1, 1), (applied.Percentage, applied.CompletedFiles, applied.TotalFiles));
        Assert.Equal(LauncherUpdateState.Completed, progress[^1].State);
        Assert.Empty(Directory.GetFiles(rig.File(".staging"), "*", SearchOption.AllDirectories));

        var second = new Snapshots();
        // A second run finds nothing to do: there is no Downloading state, and the final snapshot
        // has zero files and zero bytes.
        Assert.True(await rig.Orchestrator.CheckAndApplyUpdatesAsync(second));
        Assert.DoesNotContain(second, s => s.State == LauncherUpdateState.Downloading);
        Assert.Equal((0, 0L), (second[^1].CompletedFiles, second[^1].TotalBytes));

        // Same size, other bytes: only the hash tells. The personal Option.ini stays as the user left it.
        File.WriteAllBytes(rig.File("Data/Player/player.bmd"), Enumerable.Repeat((byte)0xEE, player.Length).ToArray());
        // The correct player.bmd is served only now, for the repair.
        rig.Server.RegisterFile("patches/Data/Player/player.bmd", player);
        var repair = await rig.Orchestrator.VerifyAndRepairIntegrityAsync(new Snapshots());

        Assert.True(repair.Succeeded, repair.SummaryMessage);
        // All four manifest entries are scanned, one is found corrupt, and Option.ini counts as a
        // preserved personal file.
        Assert.Equal((4, 1, 1), (repair.TotalFilesScanned, repair.CorruptedOrMissingFilesIdentified, repair.ProtectedPersonalFilesPreserved));
        Assert.Equal(player, File.ReadAllBytes(rig.File("Data/Player/player.bmd")));
        Assert.Equal(OptionIni, File.ReadAllBytes(rig.File("Data/Sound/Option.ini")));
    }

    [Fact]
    public async Task Update_WithABadPayloadOrARefusedManifest_ReturnsFalseAndLeavesTheClientUnchanged()
    {
        byte[] text = Bytes(2002, 51_200);
        using var rig = new Rig(("Data/Local/Eng/text.bmd", text));
        string[] before = rig.TreeSnapshot();

        // Signed with the registered key, but the served file is 4 bytes for a declared 51200.
        rig.Server.RegisterFile("patches/Data/Local/Eng/text.bmd", new byte[] { 0xAA, 0xBB, 0xCC, 0xDD });
        rig.Publish(121, new ManifestFileItemV2 { Path = "Data/Local/Eng/text.bmd", Size = text.Length, Sha256 = new string('f', 64) });
        var progress = new Snapshots();
        // The failed run returns false, ends in an error state, keeps the local file and leaves
        // staging empty.
        Assert.False(await rig.Orchestrator.CheckAndApplyUpdatesAsync(progress));
        Assert.True(progress[^1].IsErrorState);
        Assert.Equal(text, File.ReadAllBytes(rig.File("Data/Local/Eng/text.bmd")));
        Assert.Empty(Directory.GetFiles(rig.File(".staging"), "*", SearchOption.AllDirectories));

        // A manifest signed with an unregistered key is refused before anything is planned.
        using var foreign = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The registered key id is named but a different key signs, so the signature must not
        // verify.
        rig.Server.RegisterFile("manifest.json", rig.Security.SignManifestEnvelope(new UpdateManifestV2
        {
            ReleaseId = "rel_foreign", ReleaseSequence = 122, ClientVersion = "x", PublishedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            Files = { Item("Data/Local/Eng/text.bmd", Bytes(7, 10)) }
        }, "cyteza-lab-ecdsa-p256-2026", foreign));
        progress.Clear();
        Assert.False(await rig.Orchestrator.CheckAndApplyUpdatesAsync(progress));
        Assert.Equal(LauncherUpdateState.SecurityError, progress[^1].State);
        Assert.Equal(text, File.ReadAllBytes(rig.File("Data/Local/Eng/text.bmd")));
        // Entries under dot-prefixed folders, such as .staging created by the first run, are
        // filtered out before comparing with the tree taken at the start.
        Assert.Equal(before, rig.TreeSnapshot().Where(f => !f.Contains(Path.DirectorySeparatorChar + ".")).ToArray());
    }

    [Fact]
    public async Task LabManifest_OnAnUnmarkedRealLookingClient_IsRefusedWithoutWritingAByte()
    {
        byte[] english = Bytes(7772, 18_000), patch = Bytes(7773, 25_600);
        // This client has no LAB_CLIENT_MARKER.json, so a LocalLab manifest must be refused for
        // it.
        using var rig = new Rig(("Main.exe", Bytes(7771, 102_400)), ("Data/Custom/Lang/English.xml", english));
        rig.Server.RegisterFile("patches/Data/Custom/Lang/English.xml", patch);
        rig.Publish(150, Item("Data/Custom/Lang/English.xml", patch));
        string[] before = rig.TreeSnapshot();
        var progress = new Snapshots();

        // Both update and repair, called with Root passed explicitly, end in SecurityError.
        Assert.False(await rig.Orchestrator.CheckAndApplyUpdatesAsync(rig.Root, false, true, progress));
        Assert.Equal(LauncherUpdateState.SecurityError, progress[^1].State);
        Assert.False((await rig.Orchestrator.VerifyAndRepairIntegrityAsync(rig.Root, true, true, progress)).Succeeded);
        Assert.Equal(LauncherUpdateState.SecurityError, progress[^1].State);
        Assert.Equal(before, rig.TreeSnapshot());
        // Data is the only folder in the root, so neither staging nor backup folders were created.
        Assert.Equal(new[] { "Data" }, Directory.GetDirectories(rig.Root).Select(Path.GetFileName));
    }

    [Fact]
    public async Task LargeUpdate_DeclinedByTheHandler_AppliesNothing()
    {
        using var rig = new Rig(("Data/Local/Eng/text.bmd", Bytes(1, 100)));
        // One byte over the auto-apply threshold makes the orchestrator ask the confirmation
        // handler, which here declines.
        var big = new ManifestFileItemV2 { Path = "Data/big.bin", Size = LauncherUpdateChannels.AutoApplyThresholdBytes + 1, Sha256 = new string('a', 64) };
        rig.Publish(130, big);
        UpdateConfirmationRequest? asked = null;
        rig.Orchestrator.LargeUpdateConfirmationHandler = (request, _) => { asked = request; return Task.FromResult(false); };
        var progress = new Snapshots();

        Assert.False(await rig.Orchestrator.CheckAndApplyUpdatesAsync(progress));

        // The request reports one file and its full size, and the last snapshot waits for
        // confirmation with no active operation; no staging folder is created.
        Assert.Equal((1, big.Size), (asked!.FileCount, asked.TotalDownloadBytes));
        Assert.True(progress[^1].AwaitingConfirmation && !progress[^1].IsActiveOperation);
        Assert.False(File.Exists(rig.File("Data/big.bin")));
        Assert.False(Directory.Exists(rig.File(".staging")));
    }

    [Fact]
    public async Task Cancel_DuringTheDownload_ThrowsAndRollsBack()
    {
        byte[] oldText = Bytes(1, 300_000), newText = Bytes(2, 300_000);
        using var rig = new Rig(("Data/Local/Eng/text.bmd", oldText));
        // A 50 ms delay per chunk keeps the download running long enough for the cancellation to
        // land during it.
        rig.Server.ThrottleChunkDelayMs = 50;
        rig.Server.RegisterFile("patches/Data/Local/Eng/text.bmd", newText);
        rig.Publish(130, Item("Data/Local/Eng/text.bmd", newText));
        using var cts = new CancellationTokenSource();
        var progress = new SyncCancel(cts);

        // ThrowsAnyAsync accepts OperationCanceledException or a subclass such as
        // TaskCanceledException.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => rig.Orchestrator.CheckAndApplyUpdatesAsync(progress, cts.Token));

        // After the cancel the old file is intact and staging is empty.
        Assert.Equal(oldText, File.ReadAllBytes(rig.File("Data/Local/Eng/text.bmd")));
        Assert.Empty(Directory.GetFiles(rig.File(".staging"), "*", SearchOption.AllDirectories));
    }

    /// <summary>
    /// Cancels the token on the first Downloading snapshot, synchronously inside Report, so the
    /// cancellation arrives mid-download.
    /// </summary>
    private sealed class SyncCancel(CancellationTokenSource cts) : IProgress<UpdateProgressSnapshot>
    {
        public void Report(UpdateProgressSnapshot value)
        {
            if (value.State == LauncherUpdateState.Downloading) cts.Cancel();
        }
    }
}
