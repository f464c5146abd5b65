namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Execution modes of the launcher integration lab.
    /// </summary>
    public enum LabExecutionMode
    {
        /// <summary>
        /// Read-only analysis is value 0, so an unset mode defaults to it.
        /// </summary>
        DryRunAnalysis,
        SyntheticWritableClientModeB,
        RealClientIntegrationModeC
    }
}
