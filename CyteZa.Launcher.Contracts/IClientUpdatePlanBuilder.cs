using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Builds an action plan from client comparison summaries enforcing conservative protections.
    /// </summary>
    public interface IClientUpdatePlanBuilder
    {
        /// <summary>
        /// Generates a conservative action update plan.
        /// </summary>
        ValueTask<UpdatePlan> BuildPlanAsync(
            ClientManifestComparisonResult comparison,
            string targetDirectory,
            LabExecutionMode mode,
            CancellationToken cancellationToken);
    }
}
