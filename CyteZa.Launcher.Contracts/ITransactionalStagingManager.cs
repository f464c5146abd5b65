using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Orchestrates a strict 3-phase safe update lifecycle:
    /// 1. Preparation: Pre-stage downloads, verify SHA-256, and compile batch renames on same NTFS volume.
    /// 2. Physical Batch: Physically back up old files to ClientBackupDir, then atomically replace (MoveFileEx).
    /// 3. Finalization: Write receipts, commit atomic release state, silent cleanup, and rollback on failure.
    /// </summary>
    public interface ITransactionalStagingManager
    {
        /// <summary>
        /// Call order is plan, then apply for each journal entry, then commit. Rollback takes the
        /// place of commit when any step fails.
        /// </summary>
        Task<UpdateTransactionJournal> PlanTransactionAsync(
            UpdateManifestV2 manifest,
            string clientRootDir,
            List<ManifestFileItemV2> filesToApply,
            System.Threading.CancellationToken cancellationToken);

        Task ApplyTransactionFileAsync(
            UpdateTransactionJournal journal,
            UpdateJournalEntry entry,
            System.Threading.CancellationToken cancellationToken);

        Task CommitTransactionAsync(
            UpdateTransactionJournal journal,
            System.Threading.CancellationToken cancellationToken);

        Task RollbackTransactionAsync(
            UpdateTransactionJournal journal,
            System.Threading.CancellationToken cancellationToken);

        /// <summary>
        /// A null result means no unfinished journal exists. A non-null journal should be resumed
        /// or rolled back before planning a new one.
        /// </summary>
        Task<UpdateTransactionJournal?> DetectPendingRecoveryAsync(
            string clientRootDir,
            System.Threading.CancellationToken cancellationToken);
    }
}
