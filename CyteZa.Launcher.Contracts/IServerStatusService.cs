using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Interface for querying and evaluating live cluster status endpoint JSON data.
    /// </summary>
    public interface IServerStatusService
    {
        /// <summary>
        /// forceMaintenanceMode is passed per call, not stored, so each query decides it anew.
        /// </summary>
        Task<ServerClusterStatus> GetClusterStatusAsync(bool forceMaintenanceMode, CancellationToken cancellationToken);
    }
}
