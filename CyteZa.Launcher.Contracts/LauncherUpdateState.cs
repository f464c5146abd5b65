/*
 * Lists the states of the update flow, from checking through download, verification and apply,
 * plus rollback and failure states.
 */
namespace CyteZa.Launcher.Contracts
{
    public enum LauncherUpdateState
    {
        /// <summary>
        /// Idle is value 0, so an unset state reads as Idle.
        /// </summary>
        Idle,
        CheckingFiles,
        UpdateAvailable,
        PreparingDownload,
        Downloading,
        Verifying,
        ApplyingUpdate,
        Completed,
        RollingBack,
        ConnectionError,
        MaintenanceMode,
        SecurityError,
        IntegrityVerificationUnavailable,
        Error,
        ProtectedFileBlocked
    }
}
