using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Client-relative paths are accepted with either slash and matched ignoring case. Personal files
/// are the launcher's own settings files and the Logs, ScreenShots and Dump folders; game files
/// such as Main.exe or anything under Data/ other than Data/Sound/Option.ini are not personal.
/// </summary>
public sealed class ProtectedFilesPolicy : IProtectedFilesPolicy
{
    private static readonly string[] DefaultProtectedFiles =
    {
        "LauncherOption.if",
        "LauncherPrefs.json",
        "Data/Sound/Option.ini"
    };

    private static readonly string[] DefaultProtectedDirectories =
    {
        "Logs",
        "ScreenShots",
        "Dump"
    };

    public IReadOnlyList<string> ProtectedFiles => DefaultProtectedFiles;

    public IReadOnlyList<string> ProtectedDirectories => DefaultProtectedDirectories;

    /// <summary>
    /// A personal file is seeded only while it is absent; once it exists locally it is kept.
    /// </summary>
    public bool ShouldPreservePersonalFile(string relativePath, bool existsLocally)
    {
        return existsLocally && IsProtectedPersonalPath(relativePath);
    }

    public bool IsProtectedPersonalPath(string relativePath)
    {
        var norm = Normalize(relativePath);
        if (norm.Length == 0)
        {
            return false;
        }

        foreach (var file in DefaultProtectedFiles)
        {
            if (string.Equals(norm, file, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        foreach (var dir in DefaultProtectedDirectories)
        {
            if (string.Equals(norm, dir, StringComparison.OrdinalIgnoreCase) ||
                norm.StartsWith(dir + "/", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Personal files and the lab marker are never replaced, whatever policy the manifest declares.
    /// </summary>
    public bool IsCriticalFileProtectedFromUnsafeUpdate(string relativePath)
    {
        return IsProtectedPersonalPath(relativePath) ||
               string.Equals(Normalize(relativePath), SyntheticClientFixtureFactory.MarkerFileName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Only the three exact ManifestFilePolicies strings pass; case variants and blanks are refused.
    /// </summary>
    public bool IsManifestPolicyAllowed(string relativePath, string declaredPolicy)
    {
        return declaredPolicy == ManifestFilePolicies.OfficialStrict ||
               declaredPolicy == ManifestFilePolicies.SeedOncePreserveUser ||
               declaredPolicy == ManifestFilePolicies.ProtectedUser;
    }

    /// <summary>
    /// Refuses empty, rooted, drive-qualified (any ':'), traversing ('..') and escaping paths, then
    /// a reparse point in any existing segment under the root. Folders that do not exist yet are
    /// safe. With no root only the textual checks run.
    /// </summary>
    public PathValidationResult ValidateRelativePathSafety(string clientRootDirectory, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(relativePath))
        {
            return PathValidationResult.Unsafe("EMPTY_PATH", "Caminho relativo vazio.");
        }

        var slashed = relativePath.Replace('\\', '/');
        if (slashed.StartsWith('/') || slashed.Contains(':') || Path.IsPathRooted(relativePath))
        {
            return PathValidationResult.Unsafe("ROOTED_PATH", $"Caminho absoluto ou de unidade não permitido: '{relativePath}'.");
        }

        var norm = Normalize(relativePath);
        if (norm.Split('/').Any(s => s == ".."))
        {
            return PathValidationResult.Unsafe("PATH_TRAVERSAL", $"Caminho com travessia de diretório ('..') não permitido: '{relativePath}'.");
        }

        if (norm.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
        {
            return PathValidationResult.Unsafe("INVALID_CHARACTERS", $"Caminho com caracteres inválidos: '{relativePath}'.");
        }

        if (string.IsNullOrWhiteSpace(clientRootDirectory))
        {
            return PathValidationResult.Safe(norm);
        }

        var rootFull = Path.TrimEndingDirectorySeparator(Path.GetFullPath(clientRootDirectory));
        var targetFull = Path.GetFullPath(Path.Combine(rootFull, norm.Replace('/', Path.DirectorySeparatorChar)));
        if (!targetFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
        {
            return PathValidationResult.Unsafe("OUTSIDE_CLIENT_ROOT", $"Caminho resolve para fora do diretório do cliente: '{relativePath}'.");
        }

        if (ContainsReparsePointInPathHierarchy(rootFull, norm))
        {
            return PathValidationResult.Unsafe("REPARSE_POINT", $"Reparse Point / link simbólico na hierarquia do caminho: '{relativePath}'.");
        }

        return PathValidationResult.Safe(norm);
    }

    /// <summary>
    /// Checks each segment below the root, stopping at the first one that does not exist (nothing
    /// under it can exist either). An error other than not-found counts as a reparse point
    /// (fail-closed).
    /// </summary>
    public bool ContainsReparsePointInPathHierarchy(string rootDir, string relativePath)
    {
        if (string.IsNullOrWhiteSpace(rootDir) || string.IsNullOrWhiteSpace(relativePath))
        {
            return false;
        }

        var current = Path.GetFullPath(rootDir);
        foreach (var segment in Normalize(relativePath).Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = Path.Combine(current, segment);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    return true;
                }
            }
            catch (Exception ex) when (ex is FileNotFoundException or DirectoryNotFoundException)
            {
                return false;
            }
            catch
            {
                return true;
            }
        }

        return false;
    }

    private static string Normalize(string? relativePath)
    {
        return (relativePath ?? string.Empty).Replace('\\', '/').Trim().TrimStart('/');
    }
}
