using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Contract for the launcher update state machine.
    /// Orchestrates manifest checking, update downloads, file integrity checks, and updates the launcher state.
    /// </summary>
    public interface IUpdateOrchestrator
    {
        /// <summary>
        /// Retrieves a snapshot reflecting the initial/known progress for a given state.
        /// </summary>
        UpdateProgressSnapshot GetSnapshotForState(LauncherUpdateState state);

        /// <summary>
        /// Checks for client updates and applies them if necessary.
        /// </summary>
        Task<bool> CheckAndApplyUpdatesAsync(IProgress<UpdateProgressSnapshot> progress, CancellationToken cancellationToken);

        /// <summary>
        /// Executes a dedicated, standalone integrity verification and repair cycle outside of the update transaction.
        /// </summary>
        Task<RepairReport> VerifyAndRepairIntegrityAsync(IProgress<UpdateProgressSnapshot> progress, CancellationToken cancellationToken);
    }
}
