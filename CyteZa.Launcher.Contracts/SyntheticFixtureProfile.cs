namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Size profiles for generated synthetic client workspaces.
    /// </summary>
    public enum SyntheticFixtureProfile
    {
        /// <summary>
        /// Small is value 0, so an unset profile means Small.
        /// </summary>
        Small,
        Standard,
        Stress,
        Tiny,
        MuBlankHan1316
    }

    /// <summary>
    /// Content scenarios of a generated synthetic client workspace. Clean is value 0: the files
    /// match the manifest exactly.
    /// </summary>
    public enum SyntheticScenario
    {
        Clean,
        CorruptedStructure,
        MissingFiles,
        SizeMismatch,
        HashMismatch,
        Outdated,
        Comprehensive,
        ProtectedPersonal,
        ExtraUnmanaged,
        UnicodePaths
    }
}
