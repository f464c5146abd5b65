namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Idle is value 0, so an unset state reads as Idle.
    /// </summary>
    public enum LauncherUpdateState
    {
        Idle,
        CheckingUpdates,
        UpdateAvailable,
        PreparingDownload,
        DownloadingFiles,
        VerifyingIntegrity,
        ApplyingUpdate,
        UpdateCompleted,
        RollingBack,
        ConnectionError,
        MaintenanceMode,
        SecurityError,
        VerificationUnavailable
    }
}
