using System;
using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Service contract responsible for deterministic enumeration, path-security boundary checks,
    /// and cryptographically sound hashing of local client files.
    /// </summary>
    public interface IClientFileInventoryService
    {
        /// <summary>
        /// Asynchronously builds a complete structural map of the target directory.
        /// </summary>
        /// <param name="targetDirectory">Target client directory path.</param>
        /// <param name="progress">UI reporting hook returning completion percentage (0-100).</param>
        /// <param name="cancellationToken">Cancellation controller.</param>
        /// <returns>Structured inventory container.</returns>
        ValueTask<ClientInventoryResult> BuildInventoryAsync(
            string targetDirectory,
            IProgress<int> progress,
            CancellationToken cancellationToken);

        /// <summary>
        /// Calculates a deterministic, aggregated SHA-256 hash of the complete client inventory.
        /// </summary>
        /// <param name="inventory">The compiled inventory container.</param>
        /// <returns>Hex-encoded deterministic aggregated hash string.</returns>
        string ComputeDeterministicTreeHash(ClientInventoryResult inventory);
    }
}
