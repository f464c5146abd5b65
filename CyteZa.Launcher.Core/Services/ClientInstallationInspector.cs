/*
 * Examines a client installation folder without changing it and reports whether its layout is
 * usable. It first asks the injected validator to accept the path, then requires the folder to
 * exist and not be a reparse point. It reads an optional marker file, with version.dat as a
 * fallback, for a version string, and records which expected subfolders and Main.exe are present.
 * Any exception during inspection marks the result as blocked instead of propagating. The work
 * runs synchronously, and the returned ValueTask is already completed.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CyteZa.Launcher.Contracts;
using System.Text.Json;


namespace CyteZa.Launcher.Core.Services
{
    /// <summary>
    /// Inspetor funcional, read-only, offline-safe e fail-closed da instalação local do cliente.
    /// Protegido contra Reparse Points, Junctions e paths inseguros.
    /// </summary>
    public sealed class ClientInstallationInspector : IClientInstallationInspector
    {
        private readonly IInstallationSafetyValidator _safetyValidator;

        public ClientInstallationInspector(IInstallationSafetyValidator? safetyValidator = null)
        {
            // When no validator is injected, a default InstallationSafetyValidator is built with
            // both arguments null.
            _safetyValidator = safetyValidator ?? new InstallationSafetyValidator(null, null);
        }

        public ValueTask<ClientInstallationInspectionResult> InspectInstallationAsync(string targetDirectory, CancellationToken cancellationToken)
        {
            // A null target is recorded as an empty string, while the checks below still receive
            // the original value.
            var result = new ClientInstallationInspectionResult
            {
                TargetDirectory = targetDirectory ?? string.Empty
            };

            // 1. Validar segurança e limites do installPath via InstallationSafetyValidator
            if (!_safetyValidator.ValidateInstallationPath(targetDirectory, out string? blockReason))
            {
                result.IsValidStructure = false;
                result.IsBlockedBySecurityPolicy = true;
                result.BlockReason = blockReason;
                // A rejected path is reported as blocked, and its reason appears both as
                // BlockReason and as a warning.
                result.SecurityWarnings.Add(blockReason!);
                return ValueTask.FromResult(result);
            }

            // Existence is checked only after the validator has accepted the path.
            if (!Directory.Exists(targetDirectory))
            {
                result.IsValidStructure = false;
                result.SecurityWarnings.Add($"O diretório de instalação '{targetDirectory}' não existe fisicamente.");
                return ValueTask.FromResult(result);
            }

            try
            {
                // 2. Proteção extra fail-closed: validar se o diretório base não é um Reparse Point (symlink/junction)
                DirectoryInfo dirInfo = new DirectoryInfo(targetDirectory!);
                // Only the root folder is tested for the reparse-point attribute; subfolders and
                // files are not.
                if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                {
                    result.IsValidStructure = false;
                    result.IsBlockedBySecurityPolicy = true;
                    result.BlockReason = "A pasta raiz da instalação é um Reparse Point / Link Simbólico (bloqueio Fail-Closed).";
                    result.SecurityWarnings.Add(result.BlockReason!);
                    return ValueTask.FromResult(result);
                }

                // 3. Detectar o marcador sintético de laboratório seguro LAB_CLIENT_MARKER.json
                string markerPath = Path.Combine(targetDirectory!, "LAB_CLIENT_MARKER.json");
                if (File.Exists(markerPath))
                {
                    // The raw marker text is stored whenever the file exists, whether or not it
                    // carries the lab token.
                    string markerContent = File.ReadAllText(markerPath);
                    result.DetectedMarkerContent = markerContent;
                    // This is a plain substring test on the text, so IsLabSynthetic is set even if
                    // the JSON is malformed. The version is read only when parsing succeeds and
                    // client_version is a string; otherwise the error is swallowed and
                    // ClientVersion stays unset.
                    if (markerContent.Contains("CYTEZA_SYNTHETIC_LAB_FIXTURE"))
                    {
                        result.IsLabSynthetic = true;
                        try
                        {
                            using JsonDocument doc = JsonDocument.Parse(markerContent);
                            if (doc.RootElement.TryGetProperty("client_version", out var ver))
                            {
                                result.ClientVersion = ver.GetString();
                            }
                        }
                        catch { }
                    }
                }

                // 4. Verificar diretórios essenciais
                result.HasDataDirectory = Directory.Exists(Path.Combine(targetDirectory!, "Data"));
                result.HasConfigDirectory = Directory.Exists(Path.Combine(targetDirectory!, "Config"));
                result.HasLogsDirectory = Directory.Exists(Path.Combine(targetDirectory!, "Logs"));
                // Either capitalisation of the screenshots folder counts as present.
                result.HasScreenshotsDirectory = Directory.Exists(Path.Combine(targetDirectory!, "ScreenShots")) ||
                                                 Directory.Exists(Path.Combine(targetDirectory!, "Screenshots"));

                // Data is the only folder treated as critical; Config, Logs and screenshots are
                // recorded for information only.
                if (!result.HasDataDirectory)
                {
                    result.MissingCriticalDirectories.Add("Data");
                    result.SecurityWarnings.Add("Diretório crítico 'Data' não encontrado na raiz da instalação.");
                }

                string exePath = Path.Combine(targetDirectory!, "Main.exe");
                // A missing Main.exe adds a warning but does not make the structure invalid.
                if (!File.Exists(exePath))
                {
                    result.SecurityWarnings.Add("Executável principal 'Main.exe' não encontrado na raiz da instalação.");
                }

                // Fallback para detectar versão do cliente a partir de version.dat se não foi extraída do JSON marcador
                if (string.IsNullOrEmpty(result.ClientVersion))
                {
                    string versionDatPath = Path.Combine(targetDirectory!, "version.dat");
                    if (File.Exists(versionDatPath))
                    {
                        try
                        {
                            // The whole file, trimmed, becomes the version. This is used only when
                            // the marker gave none, and read errors are ignored.
                            string verText = File.ReadAllText(versionDatPath).Trim();
                            if (!string.IsNullOrEmpty(verText))
                            {
                                result.ClientVersion = verText;
                            }
                        }
                        catch { }
                    }
                }

                // The structure is valid only if Data exists, nothing is listed as missing, and no
                // block was recorded.
                result.IsValidStructure = result.HasDataDirectory && result.MissingCriticalDirectories.Count == 0 && !result.IsBlockedBySecurityPolicy;
                return ValueTask.FromResult(result);
            }
            catch (Exception ex)
            {
                // Errors such as an unreadable marker file or a denied attribute read end here and
                // are reported as a security block.
                result.IsValidStructure = false;
                result.IsBlockedBySecurityPolicy = true;
                result.BlockReason = "Falha ao inspecionar a instalação (Fail-Closed): " + ex.Message;
                result.SecurityWarnings.Add(result.BlockReason!);
                return ValueTask.FromResult(result);
            }
        }
    }
}
