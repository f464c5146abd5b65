using System.Threading;
using System.Threading.Tasks;

namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Contract defining persistent atomic preferences storage operations safely isolated within %LOCALAPPDATA% or isolated scratch paths.
    /// </summary>
    public interface ISettingsStorageService
    {
        /// <summary>
        /// Exposed so callers can show or inspect the settings file location, since loading and
        /// saving take no path.
        /// </summary>
        string StorageFilePath { get; }
        Task<LauncherSettingsContract> LoadSettingsAsync(CancellationToken cancellationToken);
        Task SaveSettingsAsync(LauncherSettingsContract settings, CancellationToken cancellationToken);
    }
}
