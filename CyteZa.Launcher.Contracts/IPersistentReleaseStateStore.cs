using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Handles persistence loading/saving of release integrity state.
    /// </summary>
    public interface IPersistentReleaseStateStore
    {
        /// <summary>
        /// State is keyed by client root, so each installation directory keeps its own release
        /// state.
        /// </summary>
        Task<LocalReleaseState> LoadStateAsync(string clientRootDir, CancellationToken cancellationToken);
        Task SaveStateAsync(string clientRootDir, LocalReleaseState state, CancellationToken cancellationToken);
    }
}
