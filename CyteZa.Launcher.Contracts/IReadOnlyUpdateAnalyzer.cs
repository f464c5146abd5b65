using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Analyzer designed to execute pure-read evaluations of client structures against manifest policies.
    /// Guaranteed to never mutate local files.
    /// </summary>
    public interface IReadOnlyUpdateAnalyzer
    {
        /// <summary>
        /// Executes a read-only dry-run analysis reporting expected client mutations, preserved files,
        /// and verification statuses without touching disk side-effects.
        /// </summary>
        ValueTask<DryRunAnalysisReport> ExecuteDryRunAnalysisAsync(
            string targetDirectory,
            UpdateManifestV2 manifest,
            IProtectedFilesPolicy policy,
            CancellationToken cancellationToken,
            string runId = null!);
    }
}
