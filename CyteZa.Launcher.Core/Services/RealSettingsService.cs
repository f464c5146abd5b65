using System.Text;
using System.Text.Json;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.Core.Services;

/// <summary>
/// Guarda as preferências do launcher em JSON no arquivo de configurações do resolvedor
/// (data/launcher_settings.json). Sem arquivo, ou com arquivo ilegível, valem os padrões.
/// </summary>
public sealed class RealSettingsService : ISettingsStorageService
{
    private static readonly JsonSerializerOptions _jsonOptions = new() { WriteIndented = true };

    public RealSettingsService(ILauncherPathResolver pathResolver)
    {
        StorageFilePath = pathResolver.DefaultSettingsFilePath;
    }

    public string StorageFilePath { get; }

    public Task<LauncherSettingsContract> LoadAsync() => LoadSettingsAsync(CancellationToken.None);

    public async Task<LauncherSettingsContract> LoadSettingsAsync(CancellationToken cancellationToken)
    {
        try
        {
            await using var stream = File.OpenRead(StorageFilePath);
            return await JsonSerializer.DeserializeAsync<LauncherSettingsContract>(stream, _jsonOptions, cancellationToken).ConfigureAwait(false)
                   ?? LauncherSettingsContract.CreateDefault();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return LauncherSettingsContract.CreateDefault();
        }
    }

    /// <summary>
    /// Grava num arquivo temporário ao lado do destino e depois o substitui, para que uma falha
    /// no meio nunca deixe o arquivo de configurações pela metade.
    /// </summary>
    public Task SaveSettingsAsync(LauncherSettingsContract settings, CancellationToken cancellationToken) =>
        ClientGameConfigApplier.WriteFileAtomicallyAsync(StorageFilePath, JsonSerializer.Serialize(settings, _jsonOptions), new UTF8Encoding(false), cancellationToken);
}
