namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Verified is value 0, so an unset field reads as Verified.
    /// </summary>
    public enum ClientFileComparisonStatus
    {
        Verified,
        Missing,
        SizeMismatch,
        HashMismatch,
        ExtraUnmanaged,
        Protected,
        Unreadable,
        UnsafePath,
        ReparsePoint,
        NeedsUpdate
    }

    public enum DisplayModeOption
    {
        Windowed,
        Fullscreen
    }
}
