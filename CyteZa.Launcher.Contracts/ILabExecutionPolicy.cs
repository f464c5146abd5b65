namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Defines the policy controlling the execution safety boundaries of the launcher integration lab.
    /// </summary>
    public interface ILabExecutionPolicy
    {
        LabExecutionMode CurrentMode { get; }
        /// <summary>
        /// Being void, it can signal a refusal only by throwing.
        /// </summary>
        void ValidateOperationAllowed(LabExecutionMode mode, string targetDirectory);
    }
}
