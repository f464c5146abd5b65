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
        Stress
    }
}
