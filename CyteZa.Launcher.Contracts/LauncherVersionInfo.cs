using System;

namespace CyteZa.Launcher.Contracts;

public static class LauncherVersionInfo
{
    /// <summary>String de versão funcional do Launcher.</summary>
    public const string FunctionalVersionString = "0.6.4";

    /// <summary>Identificador de revisão do build.</summary>
    public const string BuildRevision = "PUBLIC-READY";

    /// <summary>Versão curta para exibição pública na interface do Launcher.</summary>
    public const string DisplayVersion = "v0.6.4";

    /// <summary>Metadado informacional de build.</summary>
    public const string InformationalVersion = "0.6.4-PUBLIC-NET10-LTS";

    /// <summary>
    /// Versão de schema do manifesto de atualizações suportada nativamente.
    /// </summary>
    public const string SupportedManifestSchemaVersion = "2.0";

    /// <summary>
    /// Verifica se a versão funcional do launcher atende à versão mínima exigida.
    /// Aceita prefixo v e ignora sufixos após '-'.
    /// </summary>
    public static bool IsCompatibleWithMinLauncherVersion(string minLauncherVersion)
    {
        // A missing or blank minimum imposes no requirement, so the launcher counts as compatible.
        if (string.IsNullOrWhiteSpace(minLauncherVersion))
        {
            return true;
        }

        var cleaned = minLauncherVersion.Trim();
        if (cleaned.StartsWith("v", StringComparison.OrdinalIgnoreCase))
        {
            cleaned = cleaned.Substring(1).Trim();
        }

        var dashIndex = cleaned.IndexOf('-');
        if (dashIndex >= 0)
        {
            cleaned = cleaned.Substring(0, dashIndex).Trim();
        }

        // TryParse needs two to four numeric parts, so "1" or plain text fails and is reported as
        // incompatible.
        if (!System.Version.TryParse(cleaned, out var minVersion))
        {
            return false;
        }

        // Parts left out of the minimum rank below zero, so "0.6.4" is met by 0.6.4.0.
        return FunctionalVersion >= minVersion;
    }

    /// <summary>
    /// Objeto Version canônico do Launcher.
    /// </summary>
    public static readonly Version FunctionalVersion = new Version(0, 6, 4, 0);
}
