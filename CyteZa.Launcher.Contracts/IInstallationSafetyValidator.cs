namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Defines a launcher hardening component that enforces strict cross-platform-safe Windows installation paths,
    /// blocks redirected shortcuts or junctions, and explicitly excludes unknown personal directories.
    /// </summary>
    public interface IInstallationSafetyValidator
    {
        /// <summary>
        /// Returns false for a rejected path, and validationError carries the reason for display or
        /// logging.
        /// </summary>
        bool ValidateInstallationPath(string path, out string validationError);
    }
}
