/*
 * Writes the launcher's display, sound and account choices into a game client's folder and into
 * the current user's registry, and puts the files back if a step fails. ApplyConfigurationAsync
 * drives the sequence. It copies the existing config files aside and reads selected registry
 * values, writes three files through WriteFileAtomicallyAsync, checks that they are non-empty,
 * updates the registry, and copies a language-specific notice file into place. An exception from
 * the file steps restores the last-known-good copies and saved registry values, then rethrows. A
 * detected game process only changes the success message, but the notice copy refuses to run while
 * one is detected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;
using CyteZa.Launcher.Core.Models;

namespace CyteZa.Launcher.Core.Services
{
    public sealed class ClientGameConfigApplier
    {
        /// <summary>
        /// Registry subkey under HKEY_CURRENT_USER that the backup reads and that the apply and
        /// restore steps write.
        /// </summary>
        private const string WebzenRegPath = @"Software\Webzen\Mu\Config";
        private readonly ILabLogger _logger;

        public ClientGameConfigApplier(ILabLogger? logger = null)
        {
            // With no logger supplied a new LabLogger is used, so later calls always have a
            // logger.
            _logger = logger ?? new LabLogger();
        }

        /// <summary>
        /// Returns true as soon as any process is named Main or StartGame, ignoring case. A process
        /// whose name cannot be read is skipped, and a failure to list processes returns false, so
        /// detection errors count as "not running".
        /// </summary>
        public bool IsGameProcessRunning()
        {
            try
            {
                var processes = Process.GetProcesses();
                foreach (var p in processes)
                {
                    try
                    {
                        if (p.ProcessName.Equals("Main", StringComparison.OrdinalIgnoreCase) ||
                            p.ProcessName.Equals("StartGame", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                    catch { }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Sincroniza fisicamente o Eventnotice.ozp correspondente ao idioma do cliente Client_extracted_57000,
        /// substituindo o arquivo legado com segurança de forma atômica.
        /// </summary>
        public bool ApplyLocalizedClientNotice(string clientDirectory, string languageCode)
        {
            // Blank or missing folders return false here instead of throwing as
            // ApplyConfigurationAsync does.
            if (string.IsNullOrWhiteSpace(clientDirectory) || !Directory.Exists(clientDirectory))
                return false;

            if (IsGameProcessRunning())
            {
                _logger?.Warn("ConfigApplier", "Jogo em execução; sincronização de Eventnotice.ozp ignorada com segurança.");
                return false;
            }

            try
            {
                string normalizedLang = LauncherI18n.NormalizeLanguageCode(languageCode);
                // The switch works on the normalized code. "Por" selects Eventnotice_pt.ozp, "Spn"
                // selects Eventnotice_es.ozp, and every other value selects the English file.
                string sourceFileName = normalizedLang switch
                {
                    "Por" => "Eventnotice_pt.ozp",
                    "Spn" => "Eventnotice_es.ozp",
                    _ => "Eventnotice_en.ozp"
                };

                string targetNoticeDir = Path.Combine(clientDirectory, "Data", "Interface", "GFx", "Notice");
                string sourceFilePath = Path.Combine(targetNoticeDir, "i18n", sourceFileName);
                
                // Fallback to English if specific file is missing
                if (!File.Exists(sourceFilePath) && !string.Equals(sourceFileName, "Eventnotice_en.ozp", StringComparison.OrdinalIgnoreCase))
                {
                    // There is only one fallback level: if the English file is missing too, the
                    // check below returns false.
                    sourceFilePath = Path.Combine(targetNoticeDir, "i18n", "Eventnotice_en.ozp");
                }

                if (!File.Exists(sourceFilePath))
                {
                    return false;
                }

                if (!Directory.Exists(targetNoticeDir))
                {
                    Directory.CreateDirectory(targetNoticeDir);
                }

                string destFilePath = Path.Combine(targetNoticeDir, "Eventnotice.ozp");
                // The temporary copy sits beside the destination, named after it plus eight hex
                // characters of a GUID and ".tmp", so the move below stays within one folder.
                string tmpPath = destFilePath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";

                try
                {
                    File.Copy(sourceFilePath, tmpPath, true);
                    // Overwrite is true, so an existing Eventnotice.ozp is replaced in one rename
                    // instead of being truncated and rewritten.
                    File.Move(tmpPath, destFilePath, true); // Atomic swap-safe rename
                    _logger?.Info("ConfigApplier", $"Eventnotice.ozp sincronizado atomicamente a partir de '{Path.GetFileName(sourceFilePath)}' (Idioma={normalizedLang}).");
                    return true;
                }
                finally
                {
                    // The temporary file still exists only if the copy or move failed; its
                    // deletion is best effort and errors are ignored.
                    if (File.Exists(tmpPath))
                    {
                        try { File.Delete(tmpPath); } catch { }
                    }
                }
            }
            catch (Exception ex)
            {
                // Every failure, including IO and permission errors, is logged as a warning and
                // reported as false instead of propagating.
                _logger?.Warn("ConfigApplier", "Aviso ao sincronizar Eventnotice.ozp: " + ex.Message);
                return false;
            }
        }

        public async Task<ConfigApplyResult> ApplyConfigurationAsync(string clientDirectory, ResolutionOptionItem resolution, bool isWindowMode, bool soundEnabled, int soundVolume, bool musicEnabled, int musicVolume, CancellationToken cancellationToken)
        {
            // This overload passes no saved account and rememberAccount false, so the ID line is
            // written empty and the registry ID value is removed; the language is "Eng".
            return await ApplyConfigurationAsync(clientDirectory, resolution, isWindowMode, soundEnabled, soundVolume, musicEnabled, musicVolume, null, false, cancellationToken, "Eng").ConfigureAwait(false);
        }

        /// <summary>
        /// Applies saved launcher settings to their own client folder. An out-of-range resolution
        /// index takes the first supported resolution, as the settings window does.
        /// </summary>
        public Task<ConfigApplyResult> ApplyConfigAsync(LauncherSettingsContract settings)
        {
            var resolutions = LauncherCatalogs.GetSupportedResolutions();
            // Out-of-range indexes fall back to 0. For example, index 7 with five supported
            // resolutions selects the first one. The catalog must be non-empty.
            int index = settings.ResolutionIndex >= 0 && settings.ResolutionIndex < resolutions.Count ? settings.ResolutionIndex : 0;
            return ApplyConfigurationAsync(settings.ClientDirectoryPath, resolutions[index], settings.IsWindowMode, settings.SoundEffectsEnabled, settings.SoundEffectsVolume, settings.MusicEnabled, settings.MusicVolume, settings.SavedAccountUsername, settings.RememberAccount, CancellationToken.None, settings.LanguageCode);
        }

        public async Task<ConfigApplyResult> ApplyConfigurationAsync(string clientDirectory, ResolutionOptionItem resolution, bool isWindowMode, bool soundEnabled, int soundVolume, bool musicEnabled, int musicVolume, string? savedAccount, bool rememberAccount, CancellationToken cancellationToken, string languageCode = "Eng")
        {
            if (string.IsNullOrWhiteSpace(clientDirectory) || !Directory.Exists(clientDirectory))
            {
                // A blank or missing folder throws before any backup or write, so nothing needs
                // rolling back.
                throw new DirectoryNotFoundException("Diretório de cliente não encontrado: " + clientDirectory);
            }

            if (resolution == null)
            {
                resolution = LauncherCatalogs.GetSupportedResolutions()[0];
            }

            // A running game does not stop the writes; it only changes the message and the
            // GameWasRunning flag.
            bool gameRunning = IsGameProcessRunning();
            if (gameRunning)
            {
                _logger.Warn("ConfigApplier", "Cliente CyteZa Season 21 detectado em execução durante a gravação de configurações.");
            }

            // 1. Backup preventivo mantido + backup atomic last-known-good implícito antes da escrita
            var fileBackups = EnsureBackup(clientDirectory);
            // Registry values are captured before any write so that a rollback can put back the
            // state from before this call.
            var regBackup = BackupRegistryConfig(); // Registro-first Rollback Backup Capture

            // Validation runs after the three file writes and before the registry step, so a
            // missing or empty file triggers rollback before the registry is touched. The registry
            // step and the notice sync catch their own errors, so their failures still end in a
            // success result.
            try
            {
                // 2. Gravar LauncherOption.if em ASCII com escrita atômica
                await ApplyLauncherOptionIfAsync(clientDirectory, resolution, isWindowMode, savedAccount, rememberAccount, cancellationToken).ConfigureAwait(false);

                // 3. Gravar LauncherPrefs.json em UTF-8 com escrita atômica
                await ApplyLauncherPrefsJsonAsync(clientDirectory, resolution, isWindowMode, soundEnabled, musicEnabled, cancellationToken).ConfigureAwait(false);

                // 4. Gravar Data/Sound/Option.ini em ASCII com escrita atômica
                await ApplySoundOptionIniAsync(clientDirectory, soundEnabled, soundVolume, musicEnabled, musicVolume, cancellationToken).ConfigureAwait(false);

                // 5. Validar gravação no disco
                ValidateAppliedFiles(clientDirectory);

                // 6. Registrar no registro do Windows substituindo exclusivamente as chaves catalogadas Client_extracted_57000
                ApplyWindowsRegistryConfig(clientDirectory, resolution, isWindowMode, soundEnabled, soundVolume, musicEnabled, savedAccount, rememberAccount);

                // 7. Sincronizar fisicamente o Eventnotice.ozp localizado com o idioma atual
                ApplyLocalizedClientNotice(clientDirectory, languageCode);

                string msgSuccess = gameRunning
                    ? "Configurações salvas no disco. O jogo está em execução; as alterações serão aplicadas no próximo reinício do cliente."
                    : $"Configurações aplicadas com sucesso: {resolution.DisplayLabel}, ModoJanela={isWindowMode}, Som={soundEnabled}, Música={musicEnabled}.";
                
                _logger.Info("ConfigApplier", msgSuccess);
                return new ConfigApplyResult { Success = true, GameWasRunning = gameRunning, Message = msgSuccess };
            }
            catch (Exception ex)
            {
                // Only files that existed when the backup ran are restored; files first created by
                // the failed attempt are left in place.
                _logger.Error("ConfigApplier", "Falha ao gravar configurações. Iniciando restauração do backup de segurança...", ex);
                
                // Restaurar arquivos nativos do backup cross-instance
                RollbackFiles(clientDirectory, fileBackups);
                // Restaurar chaves do registro ancoradas no backup cross-instance
                RestoreRegistryConfig(regBackup);

                // A bare throw keeps the original exception and stack trace for the caller.
                throw;
            }
        }

        /// <summary>
        /// Copies each config file that exists into the .backup_playtest folder. The first copy of
        /// each file is kept permanently, and a .last_known_good copy is refreshed on every call.
        /// Returns a map from live path to last-known-good copy; an error partway through is logged
        /// and the entries gathered so far are returned.
        /// </summary>
        private Dictionary<string, string> EnsureBackup(string clientDirectory)
        {
            var backups = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                string backupDir = Path.Combine(clientDirectory, ".backup_playtest");
                if (!Directory.Exists(backupDir))
                {
                    Directory.CreateDirectory(backupDir);
                }

                var filesToBackup = new[]
                {
                    Path.Combine(clientDirectory, "LauncherOption.if"),
                    Path.Combine(clientDirectory, "LauncherPrefs.json"),
                    Path.Combine(clientDirectory, "Data", "Sound", "Option.ini")
                };

                foreach (var file in filesToBackup)
                {
                    if (File.Exists(file))
                    {
                        string fileName = Path.GetFileName(file);
                        string backupFile = Path.Combine(backupDir, fileName);
                        // Manter o backup inicial (original antes da primeira mudança)
                        if (!File.Exists(backupFile))
                        {
                            // This runs only when no first copy exists yet, so the copy taken
                            // before the first change is never replaced.
                            File.Copy(file, backupFile, false);
                        }
                        // Atualizar sempre o último estado bom gravado bem-sucedido (Last-Known-Good)
                        string lastKnownGoodFile = Path.Combine(backupDir, fileName + ".last_known_good");
                        File.Copy(file, lastKnownGoodFile, true);
                        // Keys are the full live paths, compared without case, and they are the
                        // targets RollbackFiles writes back to.
                        backups[file] = lastKnownGoodFile;
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("ConfigApplier", "Aviso ao realizar backup de configurações: " + ex.Message);
            }
            return backups;
        }

        /// <summary>
        /// Copies each last-known-good file back over its live path. A failure on one file is
        /// logged and the remaining files are still restored.
        /// </summary>
        private void RollbackFiles(string clientDirectory, Dictionary<string, string> fileBackups)
        {
            if (fileBackups == null) return;
            foreach (var kvp in fileBackups)
            {
                try
                {
                    if (File.Exists(kvp.Value))
                    {
                        File.Copy(kvp.Value, kvp.Key, true);
                        _logger.Info("ConfigApplier", "Arquivo restaurado do backup: " + kvp.Key);
                    }
                }
                catch (Exception ex)
                {
                    _logger.Warn("ConfigApplier", "Falha ao restaurar " + kvp.Key + ": " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Grava a string garantindo atomicidade via (write .tmp -> move/replace) com contenção de conflitos EBUSY retry.
        /// </summary>
        internal static async Task WriteFileAtomicallyAsync(string targetFilePath, string content, Encoding encoding, CancellationToken cancellationToken)
        {
            // The parent folder is created first so that writing the temporary file cannot fail on
            // a missing directory.
            string? dir = Path.GetDirectoryName(targetFilePath);
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The temporary name adds eight GUID hex characters and ".tmp" to the target path,
            // keeping it in the same folder as the target for the rename.
            string tmpFile = targetFilePath + "." + Guid.NewGuid().ToString("N").Substring(0, 8) + ".tmp";
            try
            {
                // Escrita primária do conteúdo de forma nativa em caminho temporário oculto
                await File.WriteAllTextAsync(tmpFile, content, encoding, cancellationToken).ConfigureAwait(false);

                // Substituição segura (move/replace) com suporte a até 3 tentativas retry de bloqueio EBUSY de browser/editor
                int attempts = 0;
                // Moves are tried up to four times. Attempts 0, 1 and 2 are caught and followed by
                // a 100 ms delay; once attempts reaches 3 the filter is false and the fourth
                // IOException propagates. Cancellation during a delay throws
                // OperationCanceledException.
                while (true)
                {
                    try
                    {
                        File.Move(tmpFile, targetFilePath, overwrite: true);
                        break;
                    }
                    catch (IOException) when (attempts < 3)
                    {
                        attempts++;
                        await Task.Delay(100, cancellationToken).ConfigureAwait(false);
                    }
                }
            }
            finally
            {
                // The temporary file remains only after a failed move or cancellation; its removal
                // is best effort.
                if (File.Exists(tmpFile))
                {
                    try { File.Delete(tmpFile); } catch { }
                }
            }
        }

        /// <summary>
        /// Writes four "Key:value" lines. The ID holds the trimmed account only when
        /// rememberAccount is true and the account is not blank, and Language is always 0. With
        /// ASCII encoding, characters outside ASCII are written as '?'.
        /// </summary>
        private static async Task ApplyLauncherOptionIfAsync(string clientDirectory, ResolutionOptionItem resolution, bool isWindowMode, string? savedAccount, bool rememberAccount, CancellationToken cancellationToken)
        {
            string ifPath = Path.Combine(clientDirectory, "LauncherOption.if");
            var sb = new StringBuilder();
            // For example, DevModeIndex 3 in window mode produces "DevModeIndex:3" followed by
            // "WindowMode:1".
            sb.AppendLine($"DevModeIndex:{resolution.DevModeIndex}");
            sb.AppendLine($"WindowMode:{(isWindowMode ? 1 : 0)}");
            string accountVal = (rememberAccount && !string.IsNullOrWhiteSpace(savedAccount)) ? savedAccount.Trim() : string.Empty;
            sb.AppendLine($"ID:{accountVal}");
            sb.AppendLine("Language:0");

            await WriteFileAtomicallyAsync(ifPath, sb.ToString(), Encoding.ASCII, cancellationToken).ConfigureAwait(false);
        }

        private static async Task ApplyLauncherPrefsJsonAsync(string clientDirectory, ResolutionOptionItem resolution, bool isWindowMode, bool soundEnabled, bool musicEnabled, CancellationToken cancellationToken)
        {
            string jsonPath = Path.Combine(clientDirectory, "LauncherPrefs.json");
            // The anonymous type's property names become the JSON keys unchanged. LanguageIndex is
            // fixed at 0, and the volumes are not stored in this file.
            var prefs = new
            {
                ResolutionIndex = resolution.Index,
                DevModeIndex = resolution.DevModeIndex,
                WindowMode = isWindowMode ? 1 : 0,
                LanguageIndex = 0,
                SoundOn = soundEnabled,
                MusicOn = musicEnabled
            };

            var jsonOptions = new JsonSerializerOptions { WriteIndented = true };
            string jsonStr = JsonSerializer.Serialize(prefs, jsonOptions);

            await WriteFileAtomicallyAsync(jsonPath, jsonStr, Encoding.UTF8, cancellationToken).ConfigureAwait(false);
        }

        private static async Task ApplySoundOptionIniAsync(string clientDirectory, bool soundEnabled, int soundVolume, bool musicEnabled, int musicVolume, CancellationToken cancellationToken)
        {
            string iniPath = Path.Combine(clientDirectory, "Data", "Sound", "Option.ini");
            // Volumes arrive as percentages: 30 becomes 0.3, 120 clamps to 1.0 and -3 to 0.0.
            // The "0.0" format rounds to one decimal, so 55 is written as 0.6.
            double sfxVol = Math.Clamp(soundVolume / 100.0, 0.0, 1.0);
            double musicVol = Math.Clamp(musicVolume / 100.0, 0.0, 1.0);
            // Master mute applies only when sound and music are both off; if either is on, the
            // master stays unmuted.
            bool masterMute = (!soundEnabled && !musicEnabled);

            var sb = new StringBuilder();
            // The output is JSON-shaped text with a blank line before the opening brace and after
            // the closing brace.
            sb.AppendLine();
            sb.AppendLine("{");
            // There are three channels: the first and third follow the sound flag and the second
            // follows music. true means muted, so enabled sound writes false.
            sb.AppendLine($"\t\"ChannelMutes\" : [ {(soundEnabled ? "false" : "true")}, {(musicEnabled ? "false" : "true")}, {(soundEnabled ? "false" : "true")} ],");
            // The invariant culture keeps a '.' decimal separator whatever the machine's locale.
            // The third channel's volume is always 0.0.
            sb.AppendLine($"\t\"ChannelVolumes\" : [ {sfxVol.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}, {musicVol.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)}, 0.0 ],");
            sb.AppendLine($"\t\"MasterMute\" : {(masterMute ? "true" : "false")},");
            // Master volume is 0.0 when fully muted and 1.0 otherwise; the channel volumes carry
            // the actual levels.
            sb.AppendLine($"\t\"MasterVolume\" : {(masterMute ? "0.0" : "1.0")}");
            sb.AppendLine("}");
            sb.AppendLine();

            await WriteFileAtomicallyAsync(iniPath, sb.ToString(), Encoding.ASCII, cancellationToken).ConfigureAwait(false);
        }

        /// <summary>
        /// Checks only that each file exists and is non-empty, not its contents. Its
        /// InvalidOperationException reaches the caller's catch and starts the rollback.
        /// </summary>
        private static void ValidateAppliedFiles(string clientDirectory)
        {
            string ifPath = Path.Combine(clientDirectory, "LauncherOption.if");
            if (!File.Exists(ifPath) || new FileInfo(ifPath).Length == 0)
            {
                throw new InvalidOperationException("Falha ao validar gravação de LauncherOption.if.");
            }

            string jsonPath = Path.Combine(clientDirectory, "LauncherPrefs.json");
            if (!File.Exists(jsonPath) || new FileInfo(jsonPath).Length == 0)
            {
                throw new InvalidOperationException("Falha ao validar gravação de LauncherPrefs.json.");
            }

            string iniPath = Path.Combine(clientDirectory, "Data", "Sound", "Option.ini");
            if (!File.Exists(iniPath) || new FileInfo(iniPath).Length == 0)
            {
                throw new InvalidOperationException("Falha ao validar gravação de Data/Sound/Option.ini.");
            }
        }

        /// <summary>
        /// Reads up to ten named values from the config subkey; names with no value are left out of
        /// the map. The map is empty on other platforms, when the subkey is missing, or after a
        /// read error, which is logged.
        /// </summary>
        private Dictionary<string, object> BackupRegistryConfig()
        {
            var backupEntries = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return backupEntries;

            try
            {
                // The subkey is opened read-only, and a null result means it does not exist,
                // leaving the map empty.
                using var key = Registry.CurrentUser.OpenSubKey(WebzenRegPath, false);
                if (key != null)
                {
                    string[] keysToBackup = { "WindowMode", "FullScreenMode", "DisplayDeviceModeIndex", "Resolution", "ResolutionA", "SoundOnOff", "MusicOnOff", "VolumeLevel", "ColorDepth", "Exe" };
                    foreach (var k in keysToBackup)
                    {
                        var val = key.GetValue(k);
                        if (val != null)
                        {
                            backupEntries[k] = val;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("ConfigApplier", "Aviso ao obter backup de chaves do Registro: " + ex.Message);
            }
            return backupEntries;
        }

        /// <summary>
        /// Writes back int values as DWORD and string values as REG_SZ; values of any other type
        /// are skipped. Values that were absent at backup time are not deleted, and an empty map
        /// returns without opening the key.
        /// </summary>
        private void RestoreRegistryConfig(Dictionary<string, object> backup)
        {
            if (backup == null || backup.Count == 0 || !RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            try
            {
                // CreateSubKey opens the key for writing, or creates it if it is missing.
                using var key = Registry.CurrentUser.CreateSubKey(WebzenRegPath, true);
                if (key != null)
                {
                    foreach (var kvp in backup)
                    {
                        if (kvp.Value is int i)
                        {
                            key.SetValue(kvp.Key, i, RegistryValueKind.DWord);
                        }
                        else if (kvp.Value is string s)
                        {
                            key.SetValue(kvp.Key, s, RegistryValueKind.String);
                        }
                    }
                    _logger.Info("ConfigApplier", "Valores anteriores do Registro restaurados com sucesso.");
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("ConfigApplier", "Aviso ao restaurar valores do Registro: " + ex.Message);
            }
        }

        private void ApplyWindowsRegistryConfig(string clientDirectory, ResolutionOptionItem resolution, bool isWindowMode, bool soundEnabled, int soundVolume, bool musicEnabled, string? savedAccount, bool rememberAccount)
        {
            // Does nothing off Windows. Any registry error is logged as a warning and not
            // rethrown, so it cannot trigger the caller's rollback.
            if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return;
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(WebzenRegPath, true);
                if (key != null)
                {
                    key.SetValue("WindowMode", isWindowMode ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("FullScreenMode", isWindowMode ? 0 : 1, RegistryValueKind.DWord);
                    // The same DevModeIndex is written under three value names:
                    // DisplayDeviceModeIndex, Resolution and ResolutionA.
                    key.SetValue("DisplayDeviceModeIndex", resolution.DevModeIndex, RegistryValueKind.DWord);
                    key.SetValue("Resolution", resolution.DevModeIndex, RegistryValueKind.DWord);
                    key.SetValue("ResolutionA", resolution.DevModeIndex, RegistryValueKind.DWord);
                    key.SetValue("SoundOnOff", soundEnabled ? 1 : 0, RegistryValueKind.DWord);
                    key.SetValue("MusicOnOff", musicEnabled ? 1 : 0, RegistryValueKind.DWord);
                    // The registry keeps the 0 to 9 step (tens of percent) while Option.ini gets the
                    // fraction. A volume of 100 % is stored here as 9 but as 1.0 in Option.ini.
                    key.SetValue("VolumeLevel", Math.Clamp(soundVolume / 10, 0, 9), RegistryValueKind.DWord);
                    // ColorDepth is always set to 1, whatever the settings.
                    key.SetValue("ColorDepth", 1, RegistryValueKind.DWord);

                    // Substituir ou remover a conta no registro conforme rememberAccount
                    if (rememberAccount && !string.IsNullOrWhiteSpace(savedAccount))
                    {
                        key.SetValue("ID", savedAccount.Trim(), RegistryValueKind.String);
                    }
                    else
                    {
                        // DeleteValue with false does not throw when ID is already absent.
                        try { key.DeleteValue("ID", false); } catch { }
                    }

                    string exePath = Path.Combine(clientDirectory, "Main.exe");
                    // Exe is updated only when Main.exe exists in the client folder; otherwise any
                    // previous value stays.
                    if (File.Exists(exePath))
                    {
                        key.SetValue("Exe", exePath, RegistryValueKind.String);
                    }
                }
            }
            catch (Exception ex)
            {
                _logger.Warn("ConfigApplier", "Aviso ao gravar configurações no registro do Windows: " + ex.Message);
            }
        }
    }
}
