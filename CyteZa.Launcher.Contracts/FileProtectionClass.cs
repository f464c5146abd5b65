namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// None is value 0 and becomes the class of any unset field.
    /// </summary>
    public enum FileProtectionClass
    {
        None,
        Standard,
        Critical,
        Configuration,
        Log,
        Cache,
        GeneratedLabFile,
        Unknown,
        UnsafePathDetected,
        ReparsePointDetected
    }
}
