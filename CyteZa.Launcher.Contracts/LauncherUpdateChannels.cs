using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

/// <summary>
/// Canais de atualização homologados e imutáveis do ecossistema CyteZa.
/// Estabelece um único ponto de verdade estático para URLs de manifest, canais de release
/// e canais de homologação, impedindo divergências operacionais ou hardcode espalhado.
/// </summary>
public static class LauncherUpdateChannels
{
    public const string Release = "release";
    public const string Homolog = "homolog";

    /// <summary>
    /// Limite de auto-atualização (100 MB).
    /// </summary>
    public const long AutoApplyThresholdBytes = 100L * 1024L * 1024L;

    public const string ReleaseManifestUrl = "https://download.cyteza.example/updates/release/manifest.json";
    public const string HomologManifestUrl = "https://download.cyteza.example/updates/homolog/manifest.json";

    /// <summary>
    /// Trims and compares case-insensitively. "homolog", "homologation" and "staging" map to
    /// Homolog, and anything else, including null, blank or an unknown name, falls back to Release.
    /// </summary>
    public static string NormalizeChannel(string? rawChannel)
    {
        var trimmed = rawChannel?.Trim();
        if (string.Equals(trimmed, Homolog, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "homologation", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(trimmed, "staging", StringComparison.OrdinalIgnoreCase))
        {
            return Homolog;
        }

        return Release;
    }

    /// <summary>
    /// Goes through NormalizeChannel, so an unknown channel gets the release manifest URL.
    /// </summary>
    public static string GetDefaultManifestUrl(string channel)
    {
        var normalized = NormalizeChannel(channel);
        return normalized == Homolog ? HomologManifestUrl : ReleaseManifestUrl;
    }
}
