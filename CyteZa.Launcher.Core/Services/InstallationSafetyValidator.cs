/*
 * Decides whether a folder may receive the client by normalizing the path once and running it
 * through ordered checks. Each check returns false with a Portuguese message in validationError at
 * the first hit. The blocked and personal folder lists are fixed at construction and normalized
 * the same way as the input, so the string comparisons line up.
 */
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Rejects blank or malformed paths, drive roots, shortcut files, system folders and anything under
/// them, personal folders themselves (a game folder inside Documents is fine, Documents is not),
/// and an existing folder that is a reparse point. A folder that does not exist yet passes.
/// </summary>
public sealed class InstallationSafetyValidator : IInstallationSafetyValidator
{
    private readonly string[] _forbiddenDirectories;
    private readonly string[] _personalDirectories;

    /// <summary>
    /// Null lists take the defaults of this machine: the Windows and system folders, and the user
    /// profile with its standard personal folders.
    /// </summary>
    public InstallationSafetyValidator(IEnumerable<string>? forbiddenDirectories = null, IEnumerable<string>? personalDirectories = null)
    {
        // Folders this machine cannot resolve come back blank from GetFolderPath, and ToFullPaths
        // drops them.
        _forbiddenDirectories = ToFullPaths(forbiddenDirectories ?? FolderPaths(
            Environment.SpecialFolder.Windows,
            Environment.SpecialFolder.System,
            Environment.SpecialFolder.SystemX86));
        _personalDirectories = ToFullPaths(personalDirectories ?? FolderPaths(
            Environment.SpecialFolder.UserProfile,
            Environment.SpecialFolder.Desktop,
            Environment.SpecialFolder.MyDocuments,
            Environment.SpecialFolder.MyPictures,
            Environment.SpecialFolder.MyMusic,
            Environment.SpecialFolder.MyVideos));
    }

    public bool ValidateInstallationPath(string path, out string validationError)
    {
        // Set to empty up front so that a true result always leaves an empty message.
        validationError = string.Empty;
        if (string.IsNullOrWhiteSpace(path))
        {
            validationError = "Caminho de instalação do cliente não informado.";
            return false;
        }

        string fullPath;
        try
        {
            // GetFullPath resolves relative segments against the current directory and throws on
            // malformed input, which lands in the catch. Trimming the trailing separator lets
            // C:\Games\ and C:\Games compare equal.
            fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(path));
        }
        catch (Exception ex)
        {
            validationError = $"Caminho de instalação inválido '{path}': {ex.Message}";
            return false;
        }

        // A drive root keeps its separator after trimming, so it is compared with its own trimmed
        // root. C:\ equals C:\ and is refused, while C:\Games differs and continues.
        if (string.Equals(fullPath, Path.TrimEndingDirectorySeparator(Path.GetPathRoot(fullPath) ?? string.Empty), StringComparison.OrdinalIgnoreCase))
        {
            validationError = "A raiz de unidade não pode ser utilizada como pasta de instalação do cliente.";
            return false;
        }

        if (fullPath.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
        {
            validationError = "Atalhos (.lnk) não são aceitos como pasta de instalação do cliente.";
            return false;
        }

        foreach (var forbidden in _forbiddenDirectories)
        {
            // The appended separator limits the prefix test to real subfolders. With C:\Windows
            // blocked, C:\Windows\Temp is refused but C:\WindowsApps passes this check.
            if (string.Equals(fullPath, forbidden, StringComparison.OrdinalIgnoreCase) ||
                fullPath.StartsWith(forbidden + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                validationError = $"Acesso bloqueado: pasta do sistema operacional ('{forbidden}').";
                return false;
            }
        }

        foreach (var personal in _personalDirectories)
        {
            if (string.Equals(fullPath, personal, StringComparison.OrdinalIgnoreCase))
            {
                validationError = $"Pasta pessoal do usuário não pode ser usada como pasta de instalação do cliente ('{personal}').";
                return false;
            }
        }

        try
        {
            // A path that does not exist skips the attribute read. Any I/O error during this check
            // refuses the path instead of accepting it.
            if (Directory.Exists(fullPath) && (File.GetAttributes(fullPath) & FileAttributes.ReparsePoint) != 0)
            {
                validationError = "A pasta de instalação é um Link Simbólico / Junction (bloqueio Fail-Closed).";
                return false;
            }
        }
        catch (Exception ex)
        {
            validationError = $"Falha ao validar a pasta de instalação (Fail-Closed): {ex.Message}";
            return false;
        }

        return true;
    }

    private static IEnumerable<string> FolderPaths(params Environment.SpecialFolder[] folders)
    {
        return folders.Select(Environment.GetFolderPath);
    }

    private static string[] ToFullPaths(IEnumerable<string> paths)
    {
        // Blank entries are removed before GetFullPath, which would throw on an empty string.
        return paths
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => Path.TrimEndingDirectorySeparator(Path.GetFullPath(p)))
            .ToArray();
    }
}
