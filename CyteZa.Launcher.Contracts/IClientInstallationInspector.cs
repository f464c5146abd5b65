using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Defines an explicit Windows/NTFS-safe inspector for client installation structures.
    /// </summary>
    public interface IClientInstallationInspector
    {
        /// <summary>
        /// Unlike inventory building, this takes no progress reporter; cancellation is the caller's
        /// only control.
        /// </summary>
        ValueTask<ClientInstallationInspectionResult> InspectInstallationAsync(
            string targetDirectory,
            CancellationToken cancellationToken);
    }
}
