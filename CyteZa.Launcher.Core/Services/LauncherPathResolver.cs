using System;
using System.IO;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services
{
    /// <summary>
    /// Default implementation of ILauncherPathResolver for standard launchers and testbenches.
    /// </summary>
    public sealed class LauncherPathResolver : ILauncherPathResolver
    {
        /// <summary>
        /// Fixed at construction; every derived folder below is built from it, so changing it later
        /// would orphan folders already created.
        /// </summary>
        private readonly string _baseDirectory;
        private string? _explicitClientWorkingDirectory;

        /// <summary>
        /// Base directory of the launcher application (or simulation testbench workspace).
        /// </summary>
        public string BaseDirectory => _baseDirectory;

        /// <summary>
        /// Logs directory relative to the base directory.
        /// </summary>
        public string LogsDirectory => Path.Combine(_baseDirectory, "logs");

        /// <summary>
        /// Mock data directory relative to the base directory.
        /// </summary>
        public string MockDataDirectory => Path.Combine(_baseDirectory, "mock-data");

        /// <summary>
        /// Assets directory relative to the base directory.
        /// </summary>
        public string AssetsDirectory => Path.Combine(_baseDirectory, "assets");

        /// <summary>
        /// Application data/configuration files directory ('data' folder).
        /// </summary>
        public string DataDirectory => Path.Combine(_baseDirectory, "data");

        /// <summary>
        /// Canonical fallback path to the launcher settings JSON file.
        /// </summary>
        public string DefaultSettingsFilePath => Path.Combine(DataDirectory, "launcher_settings.json");

        /// <summary>
        /// Dedicated testbench simulated client directory under the launcher base directory.
        /// </summary>
        public string SimulatedClientDirectory => Path.Combine(_baseDirectory, "simulated-client");

        /// <summary>
        /// Dedicated testbench client source directory (isolated).
        /// </summary>
        public string ClientSourceDirectory => Path.Combine(_baseDirectory, "lab", "client-source");

        /// <summary>
        /// Client working directory: explicit override, isolated testbench path, or a detected client install.
        /// </summary>
        public string ClientWorkingDirectory
        {
            get
            {
                // The override wins only while its folder exists. A deleted override falls through
                // to detection instead of being returned.
                if (!string.IsNullOrWhiteSpace(_explicitClientWorkingDirectory) &&
                    Directory.Exists(_explicitClientWorkingDirectory))
                {
                    return _explicitClientWorkingDirectory;
                }

                // 1. Isolated testbench path
                string isolatedPath = Path.Combine(_baseDirectory, "lab", "client-working");
                // Probe order matters because the first existing candidate wins. A
                // lab/client-working folder shadows a real client sitting in the base directory.
                if (Directory.Exists(isolatedPath))
                {
                    return isolatedPath;
                }

                // 1.5. The base directory itself is the client root
                if (File.Exists(Path.Combine(_baseDirectory, "StartGame.exe")) ||
                    File.Exists(Path.Combine(_baseDirectory, "Main.exe")))
                {
                    return _baseDirectory;
                }

                // 2. Standard production deployment paths (e.g. ClientSeason21)
                string productionPath = Path.Combine(_baseDirectory, "ClientSeason21");
                if (Directory.Exists(productionPath))
                {
                    return productionPath;
                }

                // 3. Legacy synthetic client
                string syntheticPath = Path.Combine(_baseDirectory, "SyntheticClient");
                if (Directory.Exists(syntheticPath))
                {
                    return syntheticPath;
                }
                
                // 4. Try Application Root (executable directory)
                string execDir = AppDomain.CurrentDomain.BaseDirectory;
                // These probes differ from the base-directory ones only when the base was
                // overridden or cut at a builds, publish or lab segment.
                if (!string.IsNullOrEmpty(execDir))
                {
                    // Check if executable is inside client directory directly
                    if (File.Exists(Path.Combine(execDir, "StartGame.exe")) ||
                        File.Exists(Path.Combine(execDir, "Main.exe")))
                    {
                        // Executable-relative results are full paths with trailing separators
                        // stripped, e.g. "C:\Game\" becomes "C:\Game". The base-directory match
                        // above returns _baseDirectory as stored.
                        return Path.GetFullPath(execDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }

                    string execSubClient = Path.Combine(execDir, "ClientSeason21");
                    if (Directory.Exists(execSubClient))
                    {
                        return Path.GetFullPath(execSubClient).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }

                    string execSubSynthetic = Path.Combine(execDir, "SyntheticClient");
                    if (Directory.Exists(execSubSynthetic))
                    {
                        return Path.GetFullPath(execSubSynthetic).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                    }
                }

                // Default to the testbench path
                return isolatedPath;
            }
        }

        /// <summary>
        /// Dedicated testbench client backup directory (isolated).
        /// </summary>
        public string ClientBackupDirectory => Path.Combine(_baseDirectory, "lab", "client-backup");

        /// <summary>
        /// Dedicated testbench staging directory.
        /// </summary>
        public string StagingDirectory => Path.Combine(_baseDirectory, ".staging");

        /// <summary>
        /// Dedicated testbench backup directory.
        /// </summary>
        public string BackupDirectory => Path.Combine(_baseDirectory, ".backup");

        /// <summary>
        /// Isolated lab scratch directory for testbench connectivity/reset tests.
        /// </summary>
        public string LabScratchDirectory => Path.Combine(_baseDirectory, "lab", "scratch");

        /// <summary>
        /// Gets the directory where structured lifecycle logs are written.
        /// </summary>
        public string GetLogsDirectory() => LogsDirectory;

        /// <summary>
        /// Gets the directory containing self-contained test data and catalogs.
        /// </summary>
        public string GetMockDataDirectory() => MockDataDirectory;

        /// <summary>
        /// Gets the directory containing branding resources (logos, banners, sounds).
        /// </summary>
        public string GetAssetsDirectory() => AssetsDirectory;

        /// <summary>
        /// Gets the directory containing published versions of the local client.
        /// Returns the isolated testbench path.
        /// </summary>
        public string GetClientSourceDirectory() => ClientSourceDirectory;

        /// <summary>
        /// Gets the working directory of the local client being managed.
        /// </summary>
        public string GetClientWorkingDirectory() => ClientWorkingDirectory;

        /// <summary>
        /// Gets the directory where rollback backups are stored.
        /// Returns the isolated testbench path.
        /// </summary>
        public string GetClientBackupDirectory() => ClientBackupDirectory;

        /// <summary>
        /// Gets the root directory of the synthetic client simulation.
        /// </summary>
        public string GetClientRootDirectory()
        {
            // ClientWorkingDirectory re-probes the disk on each read and can return the
            // nonexistent testbench path, hence the check. If neither folder exists, the working
            // path is still returned, so callers always get a path.
            if (Directory.Exists(ClientWorkingDirectory))
            {
                return ClientWorkingDirectory;
            }
            if (Directory.Exists(SimulatedClientDirectory))
            {
                return SimulatedClientDirectory;
            }
            return ClientWorkingDirectory;
        }

        /// <summary>
        /// Gets the directory where downloaded temporary files are staged before committing.
        /// </summary>
        public string GetStagingDirectory() => StagingDirectory;

        /// <summary>
        /// Gets the directory used for rollback backups.
        /// </summary>
        public string GetBackupDirectory() => BackupDirectory;

        /// <summary>
        /// Allows GUI/testbench to change the local client working directory.
        /// </summary>
        public void SetClientWorkingDirectory(string? path)
        {
            // Null, empty or whitespace clears the override. A relative path resolves against the
            // current directory at call time and is stored without a trailing separator.
            if (!string.IsNullOrWhiteSpace(path))
            {
                _explicitClientWorkingDirectory = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            }
            else
            {
                _explicitClientWorkingDirectory = null;
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="LauncherPathResolver"/> class.
        /// </summary>
        /// <param name="explicitBaseDirectory">
        /// Optional base directory override. If null, resolves automatically:
        /// 1. Checks if running inside a builds, publish or lab folder (cuts the path before it).
        /// 2. Defaults to AppDomain.CurrentDomain.BaseDirectory.
        /// </param>
        public LauncherPathResolver(string? explicitBaseDirectory = null)
        {
            if (!string.IsNullOrWhiteSpace(explicitBaseDirectory))
            {
                // An explicit base is used as given, with no builds/publish/lab cut.
                _baseDirectory = Path.GetFullPath(explicitBaseDirectory);
            }
            else
            {
                string execDir = AppDomain.CurrentDomain.BaseDirectory;
                if (string.IsNullOrEmpty(execDir))
                {
                    execDir = Directory.GetCurrentDirectory();
                }

                string normalized = Path.GetFullPath(execDir);

                // Standardize checking for "builds" or "publish" or "publish-optimized" subdirectories
                string upperNormalized = normalized.ToUpperInvariant();

                // Check for \builds\ or /builds/
                int buildsIndex = upperNormalized.IndexOf("\\BUILDS\\", StringComparison.OrdinalIgnoreCase);
                // Both separator styles are searched. builds and lab must be whole folder names;
                // publish is matched by name prefix, so "\PUBLISH" also covers "\publish-optimized".
                if (buildsIndex < 0) buildsIndex = upperNormalized.IndexOf("/BUILDS/", StringComparison.OrdinalIgnoreCase);

                // Check for \publish or /publish
                int publishIndex = upperNormalized.IndexOf("\\PUBLISH", StringComparison.OrdinalIgnoreCase);
                if (publishIndex < 0) publishIndex = upperNormalized.IndexOf("/PUBLISH", StringComparison.OrdinalIgnoreCase);

                // Check for \lab or /lab (which implies running inside a testbench sibling folder)
                int labIndex = upperNormalized.IndexOf("\\LAB\\", StringComparison.OrdinalIgnoreCase);
                if (labIndex < 0) labIndex = upperNormalized.IndexOf("/LAB/", StringComparison.OrdinalIgnoreCase);

                // Priority is builds, then publish, then lab, regardless of where each appears.
                // Index 0 counts as no match, so the base is never cut to an empty string.
                // Example: "C:\repo\builds\Release\" becomes "C:\repo", with the separator before
                // the segment removed.
                int stopIndex = (buildsIndex > 0) ? buildsIndex : ((publishIndex > 0) ? publishIndex : ((labIndex > 0) ? labIndex : -1));

                if (stopIndex > 0)
                {
                    // Go up to the parent directory
                    normalized = normalized.Substring(0, stopIndex);
                }

                _baseDirectory = normalized;
            }

            // Runs for both constructor branches. Directory creation failures never escape the
            // constructor.
            EnsureDirectoriesExist();
        }

        private void EnsureDirectoriesExist()
        {
            // A single try covers every folder, so the first failure skips creation of all later
            // ones.
            try
            {
                if (!Directory.Exists(LogsDirectory))
                {
                    Directory.CreateDirectory(LogsDirectory);
                }

                if (!Directory.Exists(MockDataDirectory))
                {
                    Directory.CreateDirectory(MockDataDirectory);
                }

                if (!Directory.Exists(AssetsDirectory))
                {
                    Directory.CreateDirectory(AssetsDirectory);
                }

                if (!Directory.Exists(DataDirectory))
                {
                    Directory.CreateDirectory(DataDirectory);
                }

                if (!Directory.Exists(SimulatedClientDirectory))
                {
                    Directory.CreateDirectory(SimulatedClientDirectory);
                }

                if (!Directory.Exists(StagingDirectory))
                {
                    Directory.CreateDirectory(StagingDirectory);
                }

                if (!Directory.Exists(BackupDirectory))
                {
                    Directory.CreateDirectory(BackupDirectory);
                }

                if (!Directory.Exists(LabScratchDirectory))
                {
                    Directory.CreateDirectory(LabScratchDirectory);
                }
            }
            catch
            {
                // Ignore directory creation errors during initialization
            }
        }

        /// <summary>
        /// Resolves a relative subdirectory path safely relative to the base directory.
        /// </summary>
        /// <param name="relativePath">Relative path to join (e.g. "data/keys.json").</param>
        /// <returns>Absolute path.</returns>
        public string ResolvePath(string relativePath)
        {
            // Null, empty or whitespace yields the base directory itself.
            if (string.IsNullOrWhiteSpace(relativePath))
            {
                return _baseDirectory;
            }

            // Forward slashes are converted first so "data/keys.json" works on every platform.
            // GetFullPath normalizes the combined result.
            return Path.GetFullPath(Path.Combine(_baseDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar)));
        }

        /// <summary>
        /// Creates a temporary isolated test scratch folder under lab/scratch.
        /// </summary>
        public string CreateIsolatedTestScratchDirectory(string testName)
        {
            // Invalid file name characters become "_", and a null name becomes "test". Example:
            // "net/reset" gives "net_reset".
            string safeName = string.Join("_", (testName ?? "test").Split(Path.GetInvalidFileNameChars()));
            // Eight hex characters from a new GUID keep repeated runs of one test apart, e.g.
            // "login_3f2a9c1b".
            string scratch = Path.Combine(LabScratchDirectory, safeName + "_" + Guid.NewGuid().ToString("N")[..8]);
            // Unlike EnsureDirectoriesExist, creation errors here propagate to the caller.
            Directory.CreateDirectory(scratch);
            return scratch;
        }
    }
}
