using System.Collections.Generic;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Models;

/// <summary>
/// Opção de resolução do cliente. Index é a posição no catálogo (persistida em resolution_index) e
/// DevModeIndex é o valor gravado nas chaves de resolução do cliente.
/// </summary>
public sealed class ResolutionOptionItem
{
    public int Index { get; init; }
    public int Width { get; init; }
    public int Height { get; init; }
    public string DisplayLabel { get; init; } = string.Empty;
    public int DevModeIndex { get; init; }

    public override string ToString() => DisplayLabel;
}

/// <summary>
/// Idioma suportado pelo launcher (código Eng, Por ou Spn e o nome exibido).
/// </summary>
public sealed class LanguageOptionItem
{
    public string Code { get; init; } = LauncherI18n.Eng;
    public string DisplayName { get; init; } = string.Empty;

    public override string ToString() => DisplayName;
}

/// <summary>
/// Catálogos fixos de resoluções e idiomas oferecidos nas configurações. O índice 0 é a resolução
/// padrão do contrato de configurações.
/// </summary>
public static class LauncherCatalogs
{
    private static readonly (int Width, int Height, string Name)[] Resolutions =
    {
        (800, 600, "SVGA - 4:3"),
        (1024, 768, "XGA - 4:3"),
        (1280, 1024, "SXGA - 5:4"),
        (1366, 768, "HD - 16:9"),
        (1600, 900, "HD+ - 16:9"),
        (1920, 1080, "Full HD - 16:9")
    };

    public static IReadOnlyList<ResolutionOptionItem> GetSupportedResolutions()
    {
        var list = new List<ResolutionOptionItem>(Resolutions.Length);
        for (int i = 0; i < Resolutions.Length; i++)
        {
            var (width, height, name) = Resolutions[i];
            list.Add(new ResolutionOptionItem { Index = i, Width = width, Height = height, DevModeIndex = i, DisplayLabel = $"{width} x {height} ({name})" });
        }
        return list;
    }

    public static IEnumerable<LanguageOptionItem> GetSupportedLanguages()
    {
        foreach (var code in new[] { LauncherI18n.Eng, LauncherI18n.Por, LauncherI18n.Spn })
        {
            yield return new LanguageOptionItem { Code = code, DisplayName = LauncherI18n.GetLanguageDisplayName(code) };
        }
    }
}
