namespace CyteZa.Launcher.Contracts
{
    /// <summary>
    /// Contract resolving dynamically stored paths, isolation boundaries, backups, and receipt directories.
    /// </summary>
    public interface ILauncherPathResolver
    {
        string BaseDirectory { get; }
        string LogsDirectory { get; }
        string MockDataDirectory { get; }
        string AssetsDirectory { get; }
        string DefaultSettingsFilePath { get; }
        string SimulatedClientDirectory { get; }

        // Segregated physical paths for Mode B & Mode C integration lab
        string ClientSourceDirectory { get; }
        string ClientWorkingDirectory { get; }
        string ClientBackupDirectory { get; }

        // Backward compatibility properties
        string StagingDirectory { get; }
        string BackupDirectory { get; }

        /// <summary>
        /// GetClientRootDirectory has no property counterpart. The other getters pair with
        /// properties of matching names.
        /// </summary>
        string GetLogsDirectory();
        string GetMockDataDirectory();
        string GetAssetsDirectory();
        string GetClientRootDirectory();
        string GetClientSourceDirectory();
        string GetClientWorkingDirectory();
        string GetClientBackupDirectory();
        string GetStagingDirectory();
        string GetBackupDirectory();

        string ResolvePath(string relativePath);
        string CreateIsolatedTestScratchDirectory(string testName);
        /// <summary>
        /// After this call, a cached ClientWorkingDirectory value can be stale, so read it again
        /// where it is used.
        /// </summary>
        void SetClientWorkingDirectory(string path);
    }
}
