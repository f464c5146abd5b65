using System;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Milestones of the commit phase of an update transaction.
    /// </summary>
    public enum UpdateCommitMilestone
    {
        /// <summary>
        /// If code compares milestones numerically, reordering these members changes its meaning,
        /// so add new ones at the end.
        /// </summary>
        PreCommit,
        CommitPersisted,
        ReceiptPending,
        ReceiptConfirmed,
        ReleaseStatePending,
        Finalized
    }

    /// <summary>
    /// Action recorded in the journal for a single file.
    /// </summary>
    public enum UpdateJournalFileAction
    {
        Create,
        Replace,
        PreserveSeed,
        Remove
    }

    /// <summary>
    /// Progress state of a single journaled file.
    /// </summary>
    public enum UpdateJournalFileState
    {
        Planned,
        Downloaded,
        VerifiedOnStaging,
        BackingUp,
        BackedUp,
        Replacing,
        Replaced,
        RollingBack,
        RolledBack,
        RollbackFailed
    }

    /// <summary>
    /// Overall state of an update transaction.
    /// </summary>
    public enum UpdateTransactionState
    {
        /// <summary>
        /// Planned is value 0, so an unset transaction state reads as Planned, not Corrupted.
        /// </summary>
        Planned,
        Staging,
        VerifyingStaged,
        BatchPrepared,
        BackingUp,
        Applying,
        Committed,
        Finalized,
        RollingBack,
        RolledBack,
        RollbackFailed,
        RollbackIncomplete,
        Corrupted
    }
}
