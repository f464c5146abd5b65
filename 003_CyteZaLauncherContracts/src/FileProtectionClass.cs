namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// OfficialCore is value 0 and becomes the class of any unset field.
    /// </summary>
    public enum FileProtectionClass
    {
        OfficialCore,
        OfficialConfigurable,
        PersonalLogs,
        PersonalScreenshots,
        PersonalSettings,
        ExtraUnmanaged,
        ReparsePointJunction,
        UnsafeExcluded
    }
}
