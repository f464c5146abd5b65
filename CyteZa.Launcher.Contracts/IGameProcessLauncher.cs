/*
 * Declares how game launches are gated: a global authorization flag, a check for each client
 * directory, and an asynchronous launch call that returns a result.
 */
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Strict policy enforcer for diagnostic process executions.
    /// </summary>
    public interface IGameProcessLauncher
    {
        bool IsGameLaunchGloballyAuthorized { get; }
        string LabSecurityDirectiveNotice { get; }
        bool IsPlaytestLaunchAuthorized(string clientDirectory);
        /// <summary>
        /// Runs the same check and also returns the reason the launch is blocked.
        /// </summary>
        bool IsPlaytestLaunchAuthorized(string clientDirectory, out string blockReason);
        Task<GameLaunchResult> TryLaunchGameAsync(GameLaunchRequest request, System.Threading.CancellationToken cancellationToken);
    }
}
