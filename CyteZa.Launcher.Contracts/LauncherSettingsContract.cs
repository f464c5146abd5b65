/*
 * Holds the launcher's user settings as JSON whose snake_case keys are fixed by JsonPropertyName,
 * so renaming a C# property does not change the stored keys. Each property has an initializer, so
 * a document missing a key loads with the same value CreateDefault sets. Volumes are plain ints
 * with no range check here.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace CyteZa.Launcher.Contracts;

public sealed class LauncherSettingsContract
{
    /// <summary>
    /// ResolutionIndex and ResolutionLabel are stored separately; nothing here keeps the label in
    /// step with the index.
    /// </summary>
    [JsonPropertyName("resolution_index")]
    public int ResolutionIndex { get; set; }

    [JsonPropertyName("resolution_label")]
    public string ResolutionLabel { get; set; } = "800 x 600 (SVGA - 4:3)";

    [JsonPropertyName("is_window_mode")]
    public bool IsWindowMode { get; set; } = true;

    [JsonPropertyName("is_fullscreen_mode")]
    public bool IsFullscreenMode { get; set; }

    [JsonPropertyName("sound_effects_enabled")]
    public bool SoundEffectsEnabled { get; set; } = true;

    [JsonPropertyName("sound_effects_volume")]
    public int SoundEffectsVolume { get; set; } = 80;

    [JsonPropertyName("music_enabled")]
    public bool MusicEnabled { get; set; } = true;

    [JsonPropertyName("music_volume")]
    public int MusicVolume { get; set; } = 65;

    [JsonPropertyName("language_code")]
    public string LanguageCode { get; set; } = "Eng";

    [JsonPropertyName("language_display")]
    public string LanguageDisplay { get; set; } = "English";

    /// <summary>
    /// The C# name differs from its JSON key client_folder_path, and this value is separate from
    /// client_directory_path, whose default is empty.
    /// </summary>
    [JsonPropertyName("client_folder_path")]
    public string ClientFolderPresentationOnly { get; set; } = "ClientSeason21";

    [JsonPropertyName("client_directory_path")]
    public string ClientDirectoryPath { get; set; } = string.Empty;

    [JsonPropertyName("remember_account")]
    public bool RememberAccount { get; set; }

    [JsonPropertyName("saved_account_username")]
    public string SavedAccountUsername { get; set; } = string.Empty;

    /// <summary>
    /// Every value written here matches the property initializers one for one, so a changed default
    /// must be changed in both places.
    /// </summary>
    public static LauncherSettingsContract CreateDefault() => new()
    {
        ResolutionIndex = 0,
        ResolutionLabel = "800 x 600 (SVGA - 4:3)",
        IsWindowMode = true,
        IsFullscreenMode = false,
        SoundEffectsEnabled = true,
        SoundEffectsVolume = 80,
        MusicEnabled = true,
        MusicVolume = 65,
        LanguageCode = "Eng",
        LanguageDisplay = "English",
        ClientFolderPresentationOnly = "ClientSeason21",
        ClientDirectoryPath = string.Empty,
        RememberAccount = false,
        SavedAccountUsername = string.Empty
    };
}
