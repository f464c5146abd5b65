/*
 * Carries one update or repair run from start to finish in RunAsync, reporting an
 * UpdateProgressSnapshot at each stage. The stages are CheckingFiles, Verifying per file, an
 * UpdateAvailable pause for large updates, Downloading as the downloader reports, ApplyingUpdate
 * per entry, then Completed or a failure state. Every snapshot starts from GetSnapshotForState,
 * which fixes the title and button flags, and the run then adds counts and text. Ordinary files go
 * through a staging journal that is planned, filled by downloads, applied entry by entry and
 * committed; a failure after planning rolls the journal back before reporting. The saved
 * LocalReleaseState is what the next run's downgrade check compares with.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Verifica, baixa e aplica a release assinada no cliente do resolver (ClientWorkingDirectory):
/// busca o manifesto em ManifestUrl pelo downloader, autentica-o contra o LocalReleaseState salvo,
/// compara tamanho e SHA-256 de cada arquivo, baixa só o que difere (BaseDownloadUrl + relative_url
/// ou path; sem base, a pasta patches/ ao lado do manifesto), aplica pela transação do staging e
/// salva o estado. Arquivos pessoais protegidos que já existem nunca são substituídos.
/// Regra de recusa: numa execução de laboratório (Mode LocalLab, ou isLabRun do chamador), uma pasta
/// de cliente com cara de instalação real (StartGame.exe ou Main.exe mais Data) e sem
/// LAB_CLIENT_MARKER.json nunca é tocada: a verificação devolve false, o último snapshot é
/// SecurityError, o reparo devolve Succeeded=false e nenhum byte é gravado.
/// Se uma entrada do manifesto é o próprio executável do launcher em execução, o binário novo
/// verificado vai para o caminho pendente de auto-atualização (o atual fica no caminho de backup) e
/// o snapshot Completed final leva SelfUpdateRestartRequired.
/// </summary>
public sealed class RealUpdateOrchestrator : IUpdateOrchestrator
{
    private const string Component = "UpdateOrchestrator";
    /// <summary>
    /// Resolved once for the type from LauncherI18n.Por, so every title and message drawn from
    /// Texts uses that one string set.
    /// </summary>
    private static readonly LauncherLocalizedStrings Texts = LauncherI18n.GetStrings(LauncherI18n.Por);

    private readonly IManifestSecurityService _manifestSecurity;
    private readonly ISha256Verifier _sha256Verifier;
    private readonly IHttpRangeFileDownloader _downloader;
    private readonly ITransactionalStagingManager _stagingManager;
    private readonly IProtectedFilesPolicy _protectedFilesPolicy;
    private readonly ILauncherPathResolver _pathResolver;
    private readonly IPersistentReleaseStateStore _releaseStateStore;
    private readonly ILabLogger _logger;
    private readonly UpdateServerEndpointConfiguration _endpointConfiguration;
    private readonly IAuthorizedOriginsPolicy _originsPolicy;

    public RealUpdateOrchestrator(
        IManifestSecurityService manifestSecurity,
        ISha256Verifier sha256Verifier,
        IHttpRangeFileDownloader downloader,
        ITransactionalStagingManager stagingManager,
        IProtectedFilesPolicy protectedFilesPolicy,
        ILauncherPathResolver pathResolver,
        IPersistentReleaseStateStore releaseStateStore,
        ILabLogger logger,
        UpdateServerEndpointConfiguration endpointConfiguration,
        IAuthorizedOriginsPolicy originsPolicy,
        Func<UpdateConfirmationRequest, CancellationToken, Task<bool>>? largeUpdateConfirmationHandler = null)
    {
        _manifestSecurity = manifestSecurity;
        _sha256Verifier = sha256Verifier;
        _downloader = downloader;
        _stagingManager = stagingManager;
        _protectedFilesPolicy = protectedFilesPolicy;
        _pathResolver = pathResolver;
        _releaseStateStore = releaseStateStore;
        _logger = logger;
        _endpointConfiguration = endpointConfiguration;
        _originsPolicy = originsPolicy;
        LargeUpdateConfirmationHandler = largeUpdateConfirmationHandler;
    }

    /// <summary>
    /// Asked before applying more than LauncherUpdateChannels.AutoApplyThresholdBytes; false applies
    /// nothing. Without a handler the update is applied.
    /// </summary>
    public Func<UpdateConfirmationRequest, CancellationToken, Task<bool>>? LargeUpdateConfirmationHandler { get; set; }

    public UpdateServerEndpointConfiguration GetEndpointConfiguration() => _endpointConfiguration;

    /// <summary>
    /// Builds the snapshot from the state alone, with no I/O.
    /// </summary>
    public UpdateProgressSnapshot GetSnapshotForState(LauncherUpdateState state)
    {
        // RollingBack counts as active, so repair stays disabled until the final failure snapshot
        // of the rollback is reported.
        bool active = state is LauncherUpdateState.CheckingFiles or LauncherUpdateState.PreparingDownload
            or LauncherUpdateState.Downloading or LauncherUpdateState.Verifying
            or LauncherUpdateState.ApplyingUpdate or LauncherUpdateState.RollingBack;
        // ConnectionError has no case of its own. It takes the StateUpdateError title, is flagged
        // as an error and leaves Play disabled while Repair is enabled.
        return new UpdateProgressSnapshot
        {
            State = state,
            StateTitle = state switch
            {
                LauncherUpdateState.Idle => Texts.StateReadyToCheck,
                LauncherUpdateState.CheckingFiles or LauncherUpdateState.Verifying => Texts.StateCheckingFiles,
                LauncherUpdateState.UpdateAvailable => Texts.StateUpdateAvailable,
                LauncherUpdateState.PreparingDownload or LauncherUpdateState.Downloading => Texts.StateDownloadingFiles,
                LauncherUpdateState.ApplyingUpdate or LauncherUpdateState.RollingBack => Texts.StateApplyingUpdate,
                LauncherUpdateState.Completed => Texts.StateUpdateCompleted,
                LauncherUpdateState.IntegrityVerificationUnavailable => Texts.StateVerificationUnavailable,
                LauncherUpdateState.MaintenanceMode => Texts.ServerMaintenanceBadge,
                LauncherUpdateState.ProtectedFileBlocked => Texts.StateRealClientProtection,
                _ => Texts.StateUpdateError
            },
            StatusDetailText = string.Empty,
            CurrentFileName = string.Empty,
            IsActiveOperation = active,
            IsRepairEnabled = !active,
            IsPlayEnabled = state is LauncherUpdateState.Idle or LauncherUpdateState.Completed or LauncherUpdateState.IntegrityVerificationUnavailable,
            IsErrorState = state is LauncherUpdateState.ConnectionError or LauncherUpdateState.SecurityError
                or LauncherUpdateState.Error or LauncherUpdateState.ProtectedFileBlocked,
            IsMaintenanceState = state == LauncherUpdateState.MaintenanceMode
        };
    }

    /// <summary>
    /// Default update entry point: the resolver's client folder, not a repair and not a lab run.
    /// </summary>
    public Task<bool> CheckAndApplyUpdatesAsync(IProgress<UpdateProgressSnapshot> progress, CancellationToken cancellationToken = default) =>
        CheckAndApplyUpdatesAsync(_pathResolver.ClientWorkingDirectory, false, false, progress, cancellationToken);

    /// <summary>
    /// Runs on the given client folder. isRepair only words the result as a repair; isLabRun applies
    /// the lab refusal rule even outside LocalLab mode (it can never lift it).
    /// </summary>
    public async Task<bool> CheckAndApplyUpdatesAsync(string clientDirectory, bool isRepair, bool isLabRun, IProgress<UpdateProgressSnapshot> progress, CancellationToken cancellationToken = default) =>
        (await RunAsync(clientDirectory, isRepair, isLabRun, progress, cancellationToken).ConfigureAwait(false)).Succeeded;

    /// <summary>
    /// The same run as an update, flagged as a repair only so that the success message says the
    /// files were repaired.
    /// </summary>
    public Task<RepairReport> VerifyAndRepairIntegrityAsync(IProgress<UpdateProgressSnapshot> progress, CancellationToken cancellationToken = default) =>
        VerifyAndRepairIntegrityAsync(_pathResolver.ClientWorkingDirectory, true, false, progress, cancellationToken);

    public Task<RepairReport> VerifyAndRepairIntegrityAsync(string clientDirectory, bool isRepair, bool isLabRun, IProgress<UpdateProgressSnapshot> progress, CancellationToken cancellationToken = default) =>
        RunAsync(clientDirectory, isRepair, isLabRun, progress, cancellationToken);

    /// <summary>
    /// Read-only: authenticates the remote manifest and lists the files that differ from the
    /// client. Null when no authenticated manifest can be obtained.
    /// </summary>
    public async Task<UpdateConfirmationRequest?> InspectRemoteIncrementalDiffAsync(CancellationToken cancellationToken)
    {
        // Unlike RunAsync, no lab refusal check runs first; the manifest download goes to the temp
        // folder.
        string root = Path.GetFullPath(_pathResolver.ClientWorkingDirectory);
        var state = await _releaseStateStore.LoadStateAsync(root, cancellationToken).ConfigureAwait(false);
        var fetched = await FetchAuthenticatedManifestAsync(state, cancellationToken).ConfigureAwait(false);
        if (fetched.Manifest == null)
        {
            _logger.Warn(Component, fetched.Detail);
            return null;
        }

        // A null progress keeps the comparison silent, and the preserved count is discarded.
        var (changed, _) = await CompareAsync(root, fetched.Manifest, null, cancellationToken).ConfigureAwait(false);
        return BuildConfirmationRequest(fetched.Manifest, changed);
    }

    private async Task<RepairReport> RunAsync(string clientDirectory, bool isRepair, bool isLabRun, IProgress<UpdateProgressSnapshot>? progress, CancellationToken cancellationToken)
    {
        var report = new RepairReport { SummaryMessage = string.Empty };
        // Normalized once so that the refusal check, comparison, journal and state store all see
        // the same absolute path.
        string root = Path.GetFullPath(clientDirectory);
        progress?.Report(GetSnapshotForState(LauncherUpdateState.CheckingFiles));

        // Runs before the state is loaded or anything is fetched, so a refused folder is never
        // read beyond a few existence checks.
        if ((isLabRun || _endpointConfiguration.Mode == UpdateVerificationMode.LocalLab) && LooksLikeUnmarkedRealClient(root))
        {
            return Fail(progress, report, LauncherUpdateState.SecurityError, Texts.StateRealClientProtection,
                $"Manifesto de laboratório recusado: '{root}' parece uma instalação real (sem {SyntheticClientFixtureFactory.MarkerFileName}); nenhum arquivo foi alterado.");
        }

        // Declared outside the try so the catch blocks can tell whether staging began; null means
        // there is nothing to roll back.
        UpdateTransactionJournal? journal = null;
        try
        {
            var state = await _releaseStateStore.LoadStateAsync(root, cancellationToken).ConfigureAwait(false);
            var fetched = await FetchAuthenticatedManifestAsync(state, cancellationToken).ConfigureAwait(false);
            if (fetched.Manifest == null)
            {
                // An unreachable or unconfigured manifest ends as IntegrityVerificationUnavailable
                // and a rejected one as SecurityError, each carrying the fetch detail.
                return Fail(progress, report, fetched.FailState, null, fetched.Detail);
            }

            var manifest = fetched.Manifest;
            var (changed, preserved) = await CompareAsync(root, manifest, progress, cancellationToken).ConfigureAwait(false);
            report.TotalFilesScanned = manifest.Files.Count;
            report.CorruptedOrMissingFilesIdentified = changed.Count;
            report.ProtectedPersonalFilesPreserved = preserved;

            var request = BuildConfirmationRequest(manifest, changed);
            var handler = LargeUpdateConfirmationHandler;
            // A total exactly at the threshold is applied without asking.
            if (request.TotalDownloadBytes > LauncherUpdateChannels.AutoApplyThresholdBytes && handler != null)
            {
                var awaiting = UpdateAvailableSnapshot(request);
                // Marked active only while the handler is awaited. After a refusal the same
                // request is reported again with the flag back to false.
                awaiting.IsActiveOperation = true;
                progress?.Report(awaiting);
                if (!await handler(request, cancellationToken).ConfigureAwait(false))
                {
                    report.SummaryMessage = "Atualização grande recusada pelo usuário; nenhum arquivo foi alterado.";
                    _logger.Info(Component, report.SummaryMessage);
                    progress?.Report(UpdateAvailableSnapshot(request));
                    // Returned before any journal exists. Succeeded is never set to true here and
                    // the state is not saved, so the next run offers the same update again.
                    return report;
                }
            }

            long downloaded = 0;
            bool selfUpdatePending = false;
            if (changed.Count > 0)
            {
                // Only the first entry that matches the running executable is treated as the
                // self-update. It is kept out of the journal so the staging transaction never
                // overwrites the live binary.
                var selfUpdate = changed.FirstOrDefault(f => IsRunningLauncher(root, f));
                journal = await _stagingManager.PlanTransactionAsync(manifest, root, changed.Where(f => f != selfUpdate).ToList(), cancellationToken).ConfigureAwait(false);
                // Each journal entry is mapped back to its manifest item by a path comparison that
                // ignores slash direction and case, so the download knows the source and expected
                // hash. An entry with no match makes First throw, and the general catch turns that
                // into a rollback.
                var stagingTargets = journal.Entries.Select(e => (File: changed.First(f => SamePath(f.Path, e.RelativePath)), e.StagingFilePath)).ToList();
                if (selfUpdate != null)
                {
                    // Appended last, so the launcher binary downloads only after every ordinary
                    // file has succeeded.
                    stagingTargets.Add((selfUpdate, TransactionalStagingManager.GetPendingSelfUpdateFilePath(root)));
                }

                for (int i = 0; i < stagingTargets.Count; i++)
                {
                    var (file, stagingFile) = stagingTargets[i];
                    // Downloads run one at a time. A failure stops the loop, so later files are
                    // never fetched.
                    var result = await DownloadAsync(manifest, file, stagingFile, i, request, downloaded, progress, cancellationToken).ConfigureAwait(false);
                    if (!result.Succeeded)
                    {
                        return await RollbackAndFailAsync(journal, progress, report, LauncherUpdateState.ConnectionError, result.ErrorMessage ?? file.Path).ConfigureAwait(false);
                    }
                    // Counts the manifest size, not the bytes transferred, so a resumed download
                    // still adds its full size. Two 10 MB files give 20 MB before the third
                    // starts.
                    downloaded += file.Size;
                }

                if (selfUpdate != null)
                {
                    // The running binary stays in place; the swap script restores this copy if the swap fails.
                    File.Copy(Environment.ProcessPath!, TransactionalStagingManager.GetPendingSelfUpdateBackupPath(root), overwrite: true);
                }

                // Entries are applied only after every download has succeeded. With four entries,
                // the second reports CompletedFiles 2 and 50 percent. If the only change is the
                // launcher itself, the journal is empty, the loop is skipped and the empty
                // transaction is still committed.
                for (int i = 0; i < journal.Entries.Count; i++)
                {
                    await _stagingManager.ApplyTransactionFileAsync(journal, journal.Entries[i], cancellationToken).ConfigureAwait(false);
                    var applying = GetSnapshotForState(LauncherUpdateState.ApplyingUpdate);
                    applying.CurrentFileName = journal.Entries[i].RelativePath;
                    applying.CompletedFiles = i + 1;
                    applying.TotalFiles = journal.Entries.Count;
                    applying.Percentage = (i + 1) * 100.0 / journal.Entries.Count;
                    progress?.Report(applying);
                }
                await _stagingManager.CommitTransactionAsync(journal, cancellationToken).ConfigureAwait(false);

                if (selfUpdate != null)
                {
                    _logger.Info(Component, "Nova versão do launcher verificada e pendente para troca após o encerramento: " + selfUpdate.Path);
                }
                selfUpdatePending = selfUpdate != null;
            }

            // Saved even when nothing changed, so a clean verification still records this release
            // sequence and key id as the local baseline.
            await _releaseStateStore.SaveStateAsync(root, new LocalReleaseState
            {
                ReleaseId = manifest.ReleaseId,
                ClientVersion = manifest.ClientVersion,
                SequenceId = manifest.ReleaseSequence,
                IsInstalledCompleted = true,
                KeyId = fetched.KeyId,
                ChannelId = manifest.Channel,
                AppliedDateUtc = DateTimeOffset.UtcNow.ToString("O")
            }, cancellationToken).ConfigureAwait(false);

            report.Succeeded = true;
            report.SummaryMessage = changed.Count == 0
                ? Texts.DetailAllFilesVerified
                : $"{changed.Count} arquivo(s) {(isRepair ? "reparado(s)" : "atualizado(s)")} e validado(s) por SHA-256 (release {manifest.ReleaseId}, sequência {manifest.ReleaseSequence}).";
            _logger.Info(Component, report.SummaryMessage);

            // TotalBytes equals BytesProcessed here: the summed manifest sizes of the changed
            // files, or zero when nothing changed. The final bar therefore shows the run as
            // complete.
            var completed = GetSnapshotForState(LauncherUpdateState.Completed);
            completed.StatusDetailText = report.SummaryMessage;
            completed.CompletedFiles = changed.Count;
            completed.TotalFiles = changed.Count;
            completed.BytesProcessed = downloaded;
            completed.TotalBytes = downloaded;
            completed.Percentage = 100;
            completed.SelfUpdateRestartRequired = selfUpdatePending;
            progress?.Report(completed);
            return report;
        }
        catch (OperationCanceledException)
        {
            // Cancellation after planning rolls back and reports Idle before rethrowing. Earlier
            // cancellation rethrows with no snapshot.
            if (journal != null)
            {
                await RollbackAndFailAsync(journal, progress, report, LauncherUpdateState.Idle, Texts.StateOperationCancelled).ConfigureAwait(false);
            }
            throw;
        }
        catch (Exception ex)
        {
            _logger.Error(Component, "Falha na atualização: " + ex.Message, ex);
            // The error is logged first, then the journal is rolled back only if staging was
            // planned. Errors before that report Error directly.
            return journal != null
                ? await RollbackAndFailAsync(journal, progress, report, LauncherUpdateState.Error, ex.Message).ConfigureAwait(false)
                : Fail(progress, report, LauncherUpdateState.Error, null, ex.Message);
        }
    }

    private async Task<(UpdateManifestV2? Manifest, string KeyId, LauncherUpdateState FailState, string Detail)> FetchAuthenticatedManifestAsync(LocalReleaseState state, CancellationToken cancellationToken)
    {
        // The manifest address must parse as absolute and pass the origin policy before any
        // request is made.
        if (!Uri.TryCreate(_endpointConfiguration.ManifestUrl, UriKind.Absolute, out var manifestUri) || !IsOriginAllowed(manifestUri))
        {
            return (null, string.Empty, LauncherUpdateState.IntegrityVerificationUnavailable, $"Endereço de manifesto ausente ou não autorizado: '{_endpointConfiguration.ManifestUrl}'.");
        }

        // Fetched outside the client folder, so a read-only inspection writes nothing there.
        string tempFile = Path.Combine(Path.GetTempPath(), "cyteza_manifest_" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // No expected size or hash is passed here; the envelope is checked by its signature
            // afterward.
            var result = await _downloader.DownloadFileWithRangeResumeAsync(
                new DownloadRequest { RelativePath = "manifest.json", SourceUri = manifestUri.AbsoluteUri, StagingTargetFile = tempFile },
                null!, cancellationToken).ConfigureAwait(false);
            if (!result.Succeeded)
            {
                return (null, string.Empty, LauncherUpdateState.IntegrityVerificationUnavailable, "Manifesto indisponível: " + result.ErrorMessage);
            }

            string envelope = await File.ReadAllTextAsync(tempFile, cancellationToken).ConfigureAwait(false);
            // The loaded state supplies the sequence that the downgrade check compares against.
            var validation = await _manifestSecurity.ValidateAndAuthenticateManifestAsync(envelope, state, cancellationToken).ConfigureAwait(false);
            if (!validation.IsValid || validation.AuthenticatedManifest == null)
            {
                return (null, string.Empty, LauncherUpdateState.SecurityError, $"Manifesto recusado ({validation.ErrorCode}): {validation.ErrorMessage}");
            }
            return (validation.AuthenticatedManifest, validation.VerifiedKeyId, LauncherUpdateState.Completed, string.Empty);
        }
        finally
        {
            // File.Delete does not throw for a missing file, so cleanup also runs cleanly when the
            // download never created it.
            File.Delete(tempFile);
        }
    }

    private async Task<(List<ManifestFileItemV2> Changed, int Preserved)> CompareAsync(string root, UpdateManifestV2 manifest, IProgress<UpdateProgressSnapshot>? progress, CancellationToken cancellationToken)
    {
        var changed = new List<ManifestFileItemV2>();
        int preserved = 0;
        for (int i = 0; i < manifest.Files.Count; i++)
        {
            var file = manifest.Files[i];
            // Manifest paths use forward slashes and are converted to the local separator before
            // being joined with the root.
            string target = Path.Combine(root, file.Path.Replace('/', Path.DirectorySeparatorChar));
            bool exists = File.Exists(target);
            // An existing file is preserved without hashing when it is not OfficialStrict or when
            // the policy protects it. A missing file always reaches the verifier, whatever its
            // policy.
            if (exists && (file.Policy != ManifestFilePolicies.OfficialStrict || _protectedFilesPolicy.IsCriticalFileProtectedFromUnsafeUpdate(file.Path)))
            {
                preserved++;
            }
            else if (!(await _sha256Verifier.VerifyFileIntegrityAsync(target, file.Path, file.Sha256, file.Size, null!, cancellationToken).ConfigureAwait(false)).IsValid)
            {
                changed.Add(file);
            }

            var verifying = GetSnapshotForState(LauncherUpdateState.Verifying);
            verifying.CurrentFileName = file.Path;
            verifying.CompletedFiles = i + 1;
            verifying.TotalFiles = manifest.Files.Count;
            // With 200 files, the 50th reports 25 percent. An empty file list skips the loop,
            // reports nothing and yields no changes.
            verifying.Percentage = (i + 1) * 100.0 / manifest.Files.Count;
            progress?.Report(verifying);
        }
        return (changed, preserved);
    }

    private Task<DownloadResult> DownloadAsync(UpdateManifestV2 manifest, ManifestFileItemV2 file, string stagingFile, int index,
        UpdateConfirmationRequest request, long downloadedBefore, IProgress<UpdateProgressSnapshot>? progress, CancellationToken cancellationToken)
    {
        // ManifestUrl was already validated as absolute by the fetch that produced this manifest.
        var manifestUri = new Uri(_endpointConfiguration.ManifestUrl!);
        // Without a configured base, patches/ resolves beside the manifest. A manifest path ending
        // in lab/manifest.json gives a base ending in lab/patches/.
        string baseUrl = string.IsNullOrWhiteSpace(_endpointConfiguration.BaseDownloadUrl)
            ? new Uri(manifestUri, "patches/").AbsoluteUri
            : _endpointConfiguration.BaseDownloadUrl;
        // The trailing slash keeps the last base segment when the URI is resolved, and trimming
        // leading slashes stops the file path from resolving to the host root. RelativeUrl wins
        // over Path whenever it is set.
        var source = new Uri(new Uri(baseUrl.EndsWith('/') ? baseUrl : baseUrl + "/"), (string.IsNullOrWhiteSpace(file.RelativeUrl) ? file.Path : file.RelativeUrl).TrimStart('/'));

        var fileProgress = new SyncProgress<DownloadProgressReport>(r =>
        {
            var downloading = GetSnapshotForState(LauncherUpdateState.Downloading);
            downloading.CurrentFileName = file.Path;
            // CompletedFiles is the index, which is the number of files finished before this one.
            downloading.CompletedFiles = index;
            downloading.TotalFiles = request.FileCount;
            downloading.BytesProcessed = downloadedBefore + r.BytesDownloaded;
            downloading.TotalBytes = request.TotalDownloadBytes;
            downloading.SpeedBytesPerSec = r.SpeedBytesPerSecond;
            // Capped at 100 because reported bytes can run past the manifest total. A zero total
            // reports 0 instead of dividing by zero.
            downloading.Percentage = request.TotalDownloadBytes > 0 ? Math.Min(100.0, downloading.BytesProcessed * 100.0 / request.TotalDownloadBytes) : 0;
            progress?.Report(downloading);
        });

        return _downloader.DownloadFileWithRangeResumeAsync(new DownloadRequest
        {
            RelativePath = file.Path,
            SourceUri = source.AbsoluteUri,
            StagingTargetFile = stagingFile,
            ExpectedSizeBytes = file.Size,
            ExpectedSha256Hex = file.Sha256
        }, fileProgress, cancellationToken);
    }

    private async Task<RepairReport> RollbackAndFailAsync(UpdateTransactionJournal journal, IProgress<UpdateProgressSnapshot>? progress, RepairReport report, LauncherUpdateState state, string detail)
    {
        progress?.Report(GetSnapshotForState(LauncherUpdateState.RollingBack));
        try
        {
            // CancellationToken.None lets the rollback finish even when the run itself was
            // cancelled.
            await _stagingManager.RollbackTransactionAsync(journal, CancellationToken.None).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error(Component, "Falha no rollback da transação " + journal.TransactionId + ": " + ex.Message, ex);
            // A failed rollback always reports Error, overriding the requested state, including
            // Idle for a cancellation.
            state = LauncherUpdateState.Error;
        }
        return Fail(progress, report, state, null, detail);
    }

    private RepairReport Fail(IProgress<UpdateProgressSnapshot>? progress, RepairReport report, LauncherUpdateState state, string? title, string detail)
    {
        _logger.Warn(Component, detail);
        report.Succeeded = false;
        report.SummaryMessage = detail;
        var snapshot = GetSnapshotForState(state);
        // A null title keeps the default title for the state.
        snapshot.StateTitle = title ?? snapshot.StateTitle;
        snapshot.StatusDetailText = detail;
        progress?.Report(snapshot);
        return report;
    }

    private UpdateProgressSnapshot UpdateAvailableSnapshot(UpdateConfirmationRequest request)
    {
        var snapshot = GetSnapshotForState(LauncherUpdateState.UpdateAvailable);
        snapshot.TotalFiles = request.FileCount;
        snapshot.TotalBytes = request.TotalDownloadBytes;
        snapshot.AwaitingConfirmation = true;
        snapshot.PendingConfirmation = request;
        return snapshot;
    }

    /// <summary>
    /// Sizes come from the manifest, so the totals describe the intended download, not what is on
    /// disk.
    /// </summary>
    private static UpdateConfirmationRequest BuildConfirmationRequest(UpdateManifestV2 manifest, List<ManifestFileItemV2> changed) => new()
    {
        ReleaseId = manifest.ReleaseId,
        ClientVersion = manifest.ClientVersion,
        Channel = manifest.Channel,
        FileCount = changed.Count,
        TotalDownloadBytes = changed.Sum(f => f.Size),
        ChangedFilePaths = changed.Select(f => f.Path).ToList()
    };

    /// <summary>
    /// The policy's lab hosts always pass; its official production hosts only when the configuration
    /// allows production HTTPS origins.
    /// </summary>
    private bool IsOriginAllowed(Uri uri) =>
        _originsPolicy.IsOriginAuthorized(uri) ||
        (_endpointConfiguration.AllowProductionHttpsOrigins && _originsPolicy.IsOriginAuthorized(uri, isLabMode: false));

    /// <summary>
    /// A folder with Main.exe and a Data folder but no marker counts as real. A Data folder alone,
    /// or a folder with the marker present, does not.
    /// </summary>
    private static bool LooksLikeUnmarkedRealClient(string root) =>
        (File.Exists(Path.Combine(root, "Main.exe")) || File.Exists(Path.Combine(root, "StartGame.exe"))) &&
        Directory.Exists(Path.Combine(root, "Data")) &&
        !File.Exists(Path.Combine(root, SyntheticClientFixtureFactory.MarkerFileName));

    /// <summary>
    /// False when the process path is unavailable. Otherwise full paths are compared ignoring case,
    /// so separators and relative segments in the manifest path do not hide a match.
    /// </summary>
    private static bool IsRunningLauncher(string root, ManifestFileItemV2 file) =>
        !string.IsNullOrEmpty(Environment.ProcessPath) &&
        string.Equals(Path.GetFullPath(Path.Combine(root, file.Path)), Path.GetFullPath(Environment.ProcessPath), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only separators and case are normalized; a path with .. segments compares unequal to its
    /// resolved form.
    /// </summary>
    private static bool SamePath(string a, string b) =>
        string.Equals(a.Replace('\\', '/'), b.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
}
