/*
 * Checks that RealSettingsService writes settings under the data folder of its base directory and
 * reads them back unchanged, and that missing or unreadable files load the defaults. It also
 * checks that ClientGameConfigApplier turns loaded settings into the client's option file,
 * preferences JSON and sound options.
 */
using System.Text.Json;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.Tests;

public class SettingsTests
{
    /// <summary>
    /// Fills every field with known values; the saved account name is set only when remember is
    /// true.
    /// </summary>
    private static LauncherSettingsContract Chosen(string clientDir, bool remember) => new()
    {
        ResolutionIndex = 5,
        ResolutionLabel = "1920 x 1080 (Full HD - 16:9)",
        IsWindowMode = false,
        IsFullscreenMode = true,
        SoundEffectsEnabled = true,
        SoundEffectsVolume = 30,
        MusicEnabled = false,
        MusicVolume = 55,
        LanguageCode = "Por",
        LanguageDisplay = "Português",
        ClientFolderPresentationOnly = "client",
        ClientDirectoryPath = clientDir,
        RememberAccount = remember,
        SavedAccountUsername = remember ? "OwnerWarriorS21" : string.Empty
    };

    [Fact]
    public async Task SavedSettings_LoadBackWithEveryField_AndApplyToTheClientFolder()
    {
        using var dir = new TempDir();
        string clientDir = Directory.CreateDirectory(dir.Combine("base", "lab", "client")).FullName;
        var service = new RealSettingsService(new LauncherPathResolver(dir.Combine("base")));
        var saved = Chosen(clientDir, remember: true);

        await service.SaveSettingsAsync(saved, CancellationToken.None);
        var loaded = await service.LoadAsync();

        Assert.Equal(dir.Combine("base", "data", "launcher_settings.json"), service.StorageFilePath);
        // Comparing the serialized JSON checks every field at once rather than one property at a
        // time.
        Assert.Equal(JsonSerializer.Serialize(saved), JsonSerializer.Serialize(loaded));
        Assert.Equal(clientDir, loaded.ClientDirectoryPath);
        // Exactly one file remains in the data folder, so saving leaves no extra file beside the
        // settings file.
        Assert.Single(Directory.GetFiles(dir.Combine("base", "data")));

        var result = await new ClientGameConfigApplier().ApplyConfigAsync(loaded);

        Assert.True(result.Success);
        string option = File.ReadAllText(Path.Combine(clientDir, "LauncherOption.if"));
        // ResolutionIndex 5 appears as DevModeIndex:5, and IsWindowMode false appears as
        // WindowMode:0.
        Assert.Contains("DevModeIndex:5", option);
        Assert.Contains("WindowMode:0", option);
        Assert.Contains("ID:OwnerWarriorS21", option);
        using var prefs = JsonDocument.Parse(File.ReadAllText(Path.Combine(clientDir, "LauncherPrefs.json")));
        Assert.Equal(5, prefs.RootElement.GetProperty("ResolutionIndex").GetInt32());
        Assert.Equal(0, prefs.RootElement.GetProperty("WindowMode").GetInt32());
        Assert.False(prefs.RootElement.GetProperty("MusicOn").GetBoolean());
        string sound = File.ReadAllText(Path.Combine(clientDir, "Data", "Sound", "Option.ini"));
        // Music off appears as a true mute in the second channel, and the volumes 30 and 55 are
        // written as 0.3 and 0.6.
        Assert.Contains("\"ChannelMutes\" : [ false, true, false ]", sound);
        Assert.Contains("\"ChannelVolumes\" : [ 0.3, 0.6, 0.0 ]", sound);
    }

    [Fact]
    public async Task ApplyingSettingsWithRememberOff_WritesNoAccount()
    {
        using var dir = new TempDir();
        var settings = Chosen(dir.Path, remember: false);
        // The name is set after construction, so only RememberAccount being false can keep it out
        // of the file.
        settings.SavedAccountUsername = "OwnerWarriorS21";

        await new ClientGameConfigApplier().ApplyConfigAsync(settings);

        // The ID line must be present but empty.
        Assert.Contains("ID:" + Environment.NewLine, File.ReadAllText(dir.Combine("LauncherOption.if")));
    }

    [Theory]
    [InlineData(null)]
    [InlineData("{ \"resolution_index\": ")]
    [InlineData("null")]
    public async Task MissingOrCorruptSettingsFile_LoadsTheDefaults(string? content)
    {
        using var dir = new TempDir();
        var service = new RealSettingsService(new LauncherPathResolver(dir.Path));
        // Null writes no file at all; the other two cases write truncated JSON and the JSON
        // literal null, and all three must load CreateDefault's values.
        if (content != null) File.WriteAllText(service.StorageFilePath, content);

        var loaded = await service.LoadSettingsAsync(CancellationToken.None);

        Assert.Equal(JsonSerializer.Serialize(LauncherSettingsContract.CreateDefault()), JsonSerializer.Serialize(loaded));
    }
}
