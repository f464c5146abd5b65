/*
 * Wraps another path resolver and points the client locations at a fixed root given at
 * construction, passing every other location through to the wrapped resolver. The simulated client
 * directory, client working directory, client root, staging and backup folders and ResolvePath all
 * come from that root. Logs, mock data, assets, the settings file, client source and client backup
 * come from the inner resolver. Each Get method returns the same value as its matching property.
 */
using System;
using System.IO;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.App
{
    internal sealed class CustomLabPathResolver : ILauncherPathResolver
    {
        private readonly string _clientRoot;

        private readonly ILauncherPathResolver _inner;

        public CustomLabPathResolver(string clientRoot, ILauncherPathResolver inner)
        {
            // Both arguments are required, so a null root or inner resolver fails at construction
            // instead of on first path lookup.
            _clientRoot = clientRoot ?? throw new ArgumentNullException(nameof(clientRoot));
            _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        }

        public string BaseDirectory => _inner.BaseDirectory;

        public string LogsDirectory => _inner.LogsDirectory;

        public string MockDataDirectory => _inner.MockDataDirectory;

        public string AssetsDirectory => _inner.AssetsDirectory;

        public string DefaultSettingsFilePath => _inner.DefaultSettingsFilePath;

        public string SimulatedClientDirectory => _clientRoot;

        public string ClientSourceDirectory => _inner.ClientSourceDirectory;

        public string ClientWorkingDirectory => _clientRoot;

        public string ClientBackupDirectory => _inner.ClientBackupDirectory;

        /// <summary>
        /// For a root of C:\lab this gives C:\lab\.staging, a hidden-style folder inside the client
        /// tree.
        /// </summary>
        public string StagingDirectory => System.IO.Path.Combine(_clientRoot, ".staging");

        /// <summary>
        /// Unlike ClientBackupDirectory, which comes from the inner resolver, this folder always
        /// sits under the root.
        /// </summary>
        public string BackupDirectory => System.IO.Path.Combine(_clientRoot, ".backup");

        public string GetLogsDirectory()
        {
            return LogsDirectory;
        }

        public string GetMockDataDirectory()
        {
            return MockDataDirectory;
        }

        public string GetAssetsDirectory()
        {
            return AssetsDirectory;
        }

        public string GetClientRootDirectory()
        {
            return _clientRoot;
        }

        public string GetClientSourceDirectory()
        {
            return ClientSourceDirectory;
        }

        public string GetClientWorkingDirectory()
        {
            return ClientWorkingDirectory;
        }

        public string GetClientBackupDirectory()
        {
            return ClientBackupDirectory;
        }

        public string GetStagingDirectory()
        {
            return StagingDirectory;
        }

        public string GetBackupDirectory()
        {
            return BackupDirectory;
        }

        public string ResolvePath(string relativePath)
        {
            // Path.Combine returns relativePath unchanged when it is already rooted, and throws on
            // null.
            return System.IO.Path.Combine(_clientRoot, relativePath);
        }

        public string CreateIsolatedTestScratchDirectory(string testName)
        {
            return _inner.CreateIsolatedTestScratchDirectory(testName);
        }

        public void SetClientWorkingDirectory(string path)
        {
            // Only the inner resolver is updated; ClientWorkingDirectory on this wrapper keeps
            // returning the root.
            _inner.SetClientWorkingDirectory(path);
        }
    }
}
