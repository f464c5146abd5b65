using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Runs an update as a journaled transaction under the client root: staged files go to
/// <c>.staging/&lt;id&gt;</c>, originals and the journal to <c>.backup/&lt;id&gt;</c>. The journal is saved
/// after every step with its own SHA-256, so a crash leaves a journal that recovery can find and check.
/// </summary>
public sealed class TransactionalStagingManager : ITransactionalStagingManager
{
    private const string JournalFileName = "journal.json";
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    private readonly IProtectedFilesPolicy _protectedFilesPolicy;
    private readonly ISha256Verifier _sha256Verifier;
    private readonly ITransactionReceiptStore _receiptStore;

    public TransactionalStagingManager(IProtectedFilesPolicy protectedFilesPolicy, ISha256Verifier sha256Verifier, ITransactionReceiptStore? receiptStore = null)
    {
        _protectedFilesPolicy = protectedFilesPolicy ?? throw new ArgumentNullException(nameof(protectedFilesPolicy));
        _sha256Verifier = sha256Verifier ?? throw new ArgumentNullException(nameof(sha256Verifier));
        _receiptStore = receiptStore ?? new TransactionReceiptStore();
    }

    /// <summary>
    /// Staged launcher binary waiting for the post-exit swap (LauncherSelfUpdateHelper).
    /// </summary>
    public static string GetPendingSelfUpdateFilePath(string clientRootDir) =>
        Path.Combine(clientRootDir, ".selfupdate", "launcher.pending.exe");

    /// <summary>
    /// Copy of the running launcher binary, restored by the swap script when the swap fails.
    /// </summary>
    public static string GetPendingSelfUpdateBackupPath(string clientRootDir) =>
        Path.Combine(clientRootDir, ".selfupdate", "launcher.backup.exe");

    public async Task<UpdateTransactionJournal> PlanTransactionAsync(UpdateManifestV2 manifest, string clientRootDir, List<ManifestFileItemV2> filesToApply, CancellationToken cancellationToken = default)
    {
        var root = Path.GetFullPath(clientRootDir);
        var transactionId = Guid.NewGuid().ToString("N");
        var journal = new UpdateTransactionJournal
        {
            TransactionId = transactionId,
            ReleaseId = manifest.ReleaseId,
            ReleaseSequence = manifest.ReleaseSequence,
            ClientVersion = manifest.ClientVersion,
            State = UpdateTransactionState.Planned,
            CommitMilestone = UpdateCommitMilestone.PreCommit,
            StagingDirectory = Path.Combine(root, ".staging", transactionId),
            BackupDirectory = Path.Combine(root, ".backup", transactionId),
            StartedAtUtc = DateTimeOffset.UtcNow,
            ClientDirectory = root
        };

        // Entries keep the order of filesToApply; callers index them in manifest order.
        foreach (var file in filesToApply)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var pathCheck = _protectedFilesPolicy.ValidateRelativePathSafety(root, file.Path);
            if (!pathCheck.IsSafe)
                throw new InvalidOperationException($"Caminho recusado no planejamento da transação: '{file.Path}' ({pathCheck.ViolationCode}: {pathCheck.ViolationReason}).");

            var relative = pathCheck.NormalizedRelativePath;
            var nativeRelative = relative.Replace('/', Path.DirectorySeparatorChar);
            var target = Path.Combine(root, nativeRelative);
            var staging = Path.Combine(journal.StagingDirectory, nativeRelative);
            // The downloader (or a test) writes the staged file straight away, so its folder must exist.
            Directory.CreateDirectory(Path.GetDirectoryName(staging)!);

            journal.Entries.Add(new UpdateJournalEntry
            {
                RelativePath = relative,
                Action = File.Exists(target) ? UpdateJournalFileAction.Replace : UpdateJournalFileAction.Create,
                State = UpdateJournalFileState.Planned,
                StagingFilePath = staging,
                BackupFilePath = Path.Combine(journal.BackupDirectory, "files", nativeRelative),
                TargetFilePath = target,
                ExpectedSha256 = file.Sha256,
                ExpectedSize = file.Size,
                TimestampUtc = DateTimeOffset.UtcNow
            });
        }

        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);
        return journal;
    }

    /// <summary>
    /// Verifies the staged file (size and SHA-256) before anything on the client changes, backs up the
    /// original with its hash and size, then moves the staged file over the target.
    /// </summary>
    public async Task ApplyTransactionFileAsync(UpdateTransactionJournal journal, UpdateJournalEntry entry, CancellationToken cancellationToken = default)
    {
        journal.State = UpdateTransactionState.Applying;

        var check = await _sha256Verifier.VerifyFileIntegrityAsync(entry.StagingFilePath, entry.RelativePath, entry.ExpectedSha256, entry.ExpectedSize, null!, cancellationToken).ConfigureAwait(false);
        if (!check.IsValid)
        {
            entry.LastError = $"Arquivo em staging reprovado na verificação ({check.Status}): {entry.RelativePath}";
            journal.FailureReason = entry.LastError;
            await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);
            throw new InvalidDataException(entry.LastError);
        }
        entry.State = UpdateJournalFileState.VerifiedOnStaging;

        if (File.Exists(entry.TargetFilePath))
        {
            entry.State = UpdateJournalFileState.BackingUp;
            entry.TimestampUtc = DateTimeOffset.UtcNow;
            await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);

            Directory.CreateDirectory(Path.GetDirectoryName(entry.BackupFilePath)!);
            File.Copy(entry.TargetFilePath, entry.BackupFilePath, overwrite: true);
            // Recorded only once the copy is complete: rollback restores from backups that have a hash.
            entry.BackupSize = new FileInfo(entry.BackupFilePath).Length;
            entry.BackupSha256 = await _sha256Verifier.ComputeFileSha256Async(entry.BackupFilePath, null!, cancellationToken).ConfigureAwait(false);
            entry.State = UpdateJournalFileState.BackedUp;
        }

        entry.State = UpdateJournalFileState.Replacing;
        entry.TimestampUtc = DateTimeOffset.UtcNow;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);

        Directory.CreateDirectory(Path.GetDirectoryName(entry.TargetFilePath)!);
        // Same volume as the target, so the move is a single rename that replaces the old file.
        File.Move(entry.StagingFilePath, entry.TargetFilePath, overwrite: true);

        entry.State = UpdateJournalFileState.Replaced;
        entry.TimestampUtc = DateTimeOffset.UtcNow;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Records the receipt and empties the staging folder. Backups are kept, so a later rollback can
    /// still restore the originals.
    /// </summary>
    public async Task CommitTransactionAsync(UpdateTransactionJournal journal, CancellationToken cancellationToken = default)
    {
        var pending = journal.Entries.FirstOrDefault(e => e.State != UpdateJournalFileState.Replaced);
        if (pending != null)
            throw new InvalidOperationException($"Commit recusado: o arquivo '{pending.RelativePath}' não foi aplicado ({pending.State}).");

        journal.State = UpdateTransactionState.Committed;
        journal.CommitMilestone = UpdateCommitMilestone.CommitPersisted;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);

        journal.CommitMilestone = UpdateCommitMilestone.ReceiptPending;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);
        journal.CompletedAtUtc = DateTimeOffset.UtcNow;
        await RecordReceiptAsync(journal, UpdateTransactionState.Committed, cancellationToken).ConfigureAwait(false);
        journal.CommitMilestone = UpdateCommitMilestone.ReceiptConfirmed;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);

        if (Directory.Exists(journal.StagingDirectory))
            Directory.Delete(journal.StagingDirectory, recursive: true);

        journal.State = UpdateTransactionState.Finalized;
        journal.CommitMilestone = UpdateCommitMilestone.Finalized;
        journal.FinalizedAtUtc = DateTimeOffset.UtcNow;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reverts only entries that reached the target: a backed-up original is copied back (after its
    /// hash is checked), a file the transaction created is deleted. Entries never applied keep their
    /// target untouched. Any failure leaves RollbackFailed and raises CriticalRollbackException.
    /// </summary>
    public async Task RollbackTransactionAsync(UpdateTransactionJournal journal, CancellationToken cancellationToken = default)
    {
        journal.State = UpdateTransactionState.RollingBack;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);

        var errors = new List<string>();
        foreach (var entry in Enumerable.Reverse(journal.Entries))
        {
            bool touched = entry.State is UpdateJournalFileState.Replacing or UpdateJournalFileState.Replaced
                or UpdateJournalFileState.RollingBack or UpdateJournalFileState.RollbackFailed;
            if (!touched && entry.State is not (UpdateJournalFileState.BackingUp or UpdateJournalFileState.BackedUp))
                continue;

            try
            {
                if (touched)
                {
                    entry.State = UpdateJournalFileState.RollingBack;
                    await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);

                    if (!string.IsNullOrEmpty(entry.BackupSha256))
                    {
                        var backupCheck = await _sha256Verifier.VerifyFileIntegrityAsync(entry.BackupFilePath, entry.RelativePath, entry.BackupSha256, entry.BackupSize, null!, cancellationToken).ConfigureAwait(false);
                        if (!backupCheck.IsValid)
                            throw new InvalidDataException($"Backup inválido ({backupCheck.Status}).");
                        File.Copy(entry.BackupFilePath, entry.TargetFilePath, overwrite: true);
                    }
                    else if (File.Exists(entry.TargetFilePath))
                    {
                        // No original existed: the file was created by this transaction.
                        File.Delete(entry.TargetFilePath);
                    }
                }
                entry.State = UpdateJournalFileState.RolledBack;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                entry.State = UpdateJournalFileState.RollbackFailed;
                entry.LastError = ex.Message;
                errors.Add($"{entry.RelativePath}: {ex.Message}");
            }
        }

        try
        {
            if (Directory.Exists(journal.StagingDirectory))
                Directory.Delete(journal.StagingDirectory, recursive: true);
        }
        catch (IOException)
        {
            // Leftover staged files do not affect the restored client.
        }

        journal.HasRollbackFailures = errors.Count > 0;
        journal.RollbackErrors = errors;
        journal.State = errors.Count > 0 ? UpdateTransactionState.RollbackFailed : UpdateTransactionState.RolledBack;
        journal.CompletedAtUtc = DateTimeOffset.UtcNow;
        await PersistJournalAsync(journal, cancellationToken).ConfigureAwait(false);

        if (errors.Count > 0)
            throw new CriticalRollbackException($"Falha ao restaurar {errors.Count} arquivo(s) originais da transação {journal.TransactionId}.", errors);

        // A committed transaction already has a receipt; the ledger is append-only, so the rollback
        // is recorded after it and the transaction no longer counts as completed.
        if (journal.CommitMilestone >= UpdateCommitMilestone.ReceiptConfirmed)
            await RecordReceiptAsync(journal, UpdateTransactionState.RolledBack, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Returns the newest journal under <c>.backup</c> that is neither finalized nor rolled back.
    /// </summary>
    public async Task<UpdateTransactionJournal?> DetectPendingRecoveryAsync(string clientRootDir, CancellationToken cancellationToken = default)
    {
        var backupRoot = Path.Combine(Path.GetFullPath(clientRootDir), ".backup");
        if (!Directory.Exists(backupRoot))
            return null;

        UpdateTransactionJournal? pending = null;
        foreach (var dir in Directory.EnumerateDirectories(backupRoot))
        {
            var path = Path.Combine(dir, JournalFileName);
            if (!File.Exists(path))
                continue;

            var journal = await LoadJournalAsync(path, cancellationToken).ConfigureAwait(false);
            if (journal.State is UpdateTransactionState.Finalized or UpdateTransactionState.RolledBack)
                continue;
            if (pending == null || journal.StartedAtUtc > pending.StartedAtUtc)
                pending = journal;
        }
        return pending;
    }

    /// <summary>
    /// Plans every file of the manifest.
    /// </summary>
    public Task<UpdateTransactionJournal> PrepareJournalAsync(string clientRootDir, UpdateManifestV2 manifest, CancellationToken cancellationToken = default) =>
        PlanTransactionAsync(manifest, clientRootDir, manifest.Files, cancellationToken);

    /// <summary>
    /// Applies every entry not yet replaced, then commits. The journal carries its own client root.
    /// </summary>
    public async Task CommitJournalAsync(string clientRootDir, UpdateTransactionJournal journal, CancellationToken cancellationToken = default)
    {
        foreach (var entry in journal.Entries)
        {
            if (entry.State != UpdateJournalFileState.Replaced)
                await ApplyTransactionFileAsync(journal, entry, cancellationToken).ConfigureAwait(false);
        }
        await CommitTransactionAsync(journal, cancellationToken).ConfigureAwait(false);
    }

    public Task RollbackJournalAsync(string clientRootDir, UpdateTransactionJournal journal, CancellationToken cancellationToken = default) =>
        RollbackTransactionAsync(journal, cancellationToken);

    private Task RecordReceiptAsync(UpdateTransactionJournal journal, UpdateTransactionState state, CancellationToken cancellationToken) =>
        _receiptStore.RecordReceiptAsync(journal.ClientDirectory, new TransactionReceipt
        {
            TransactionId = journal.TransactionId,
            ReleaseId = journal.ReleaseId,
            ReleaseSequence = journal.ReleaseSequence,
            ClientVersion = journal.ClientVersion,
            CompletedAtUtc = DateTimeOffset.UtcNow,
            State = state
        }, cancellationToken);

    private static string ComputeJournalChecksum(UpdateTransactionJournal journal)
    {
        var stored = journal.FullJournalChecksumSha256;
        journal.FullJournalChecksumSha256 = string.Empty;
        try
        {
            return Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(journal, JsonOptions))).ToLowerInvariant();
        }
        finally
        {
            journal.FullJournalChecksumSha256 = stored;
        }
    }

    private static async Task PersistJournalAsync(UpdateTransactionJournal journal, CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(journal.BackupDirectory);
        journal.FullJournalChecksumSha256 = ComputeJournalChecksum(journal);
        // Written beside the journal and renamed over it, so a crash never leaves half a journal.
        await ClientGameConfigApplier.WriteFileAtomicallyAsync(Path.Combine(journal.BackupDirectory, JournalFileName), JsonSerializer.Serialize(journal, JsonOptions), new UTF8Encoding(false), cancellationToken).ConfigureAwait(false);
    }

    private static async Task<UpdateTransactionJournal> LoadJournalAsync(string path, CancellationToken cancellationToken)
    {
        UpdateTransactionJournal? journal;
        try
        {
            journal = JsonSerializer.Deserialize<UpdateTransactionJournal>(await File.ReadAllBytesAsync(path, cancellationToken).ConfigureAwait(false), JsonOptions);
        }
        catch (JsonException ex)
        {
            throw new CorruptJournalException($"Journal de transação ilegível: {path}", ex);
        }
        if (journal == null)
            throw new CorruptJournalException($"Journal de transação vazio: {path}");

        if (string.IsNullOrEmpty(journal.FullJournalChecksumSha256) ||
            !string.Equals(journal.FullJournalChecksumSha256, ComputeJournalChecksum(journal), StringComparison.OrdinalIgnoreCase))
            throw new TamperedJournalException($"Checksum do journal de transação não confere (adulteração detectada): {path}");
        return journal;
    }
}
