/*
 * Backs the launcher settings dialog. The constructor fills the resolution and language lists from
 * the catalogs, builds the commands and synchronously loads the stored settings contract.
 * ApplyContractToVm maps a contract onto the bindable properties. SaveSettingsAsync does the
 * reverse: it builds a contract, persists it through the settings service, then writes the game's
 * own configuration with ClientGameConfigApplier on a pool thread. IsSaving gates the commands
 * while a save runs. The selected language drives Strings, the window titles and the language of
 * the validation and account feedback.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using CyteZa.Launcher.Contracts;
using CyteZa.Launcher.Core.Interfaces;
using CyteZa.Launcher.Core.Models;
using CyteZa.Launcher.Core.Services;

namespace CyteZa.Launcher.App.ViewModels
{
    public sealed class SettingsViewModel : ObservableObject
    {
        private readonly ILauncherPathResolver _pathResolver;
        private readonly ISettingsStorageService _settingsService;
        private readonly ILabLogger _logger;

        private ResolutionOptionItem _selectedResolution = null!;
        private LanguageOptionItem _selectedLanguage = null!;
        private bool _isWindowMode;
        private bool _isFullscreenMode;
        private bool _soundEffectsEnabled;
        private int _soundEffectsVolume;
        private bool _musicEnabled;
        private int _musicVolume;
        private string _clientFolderPresentationOnly = null!;

        /// <summary>Caminho absoluto vinculado ao seletor de diretórios.</summary>
        private string _clientDirectoryPath = null!;

        /// <summary>Status de validação física da pasta exibida na UI.</summary>
        private string _clientValidationStatusText = null!;

        private string _statusSaveFeedback = null!;
        private bool _isSaving;

        public ObservableCollection<ResolutionOptionItem> Resolutions { get; }
        public ObservableCollection<LanguageOptionItem> Languages { get; }

        // Credenciais e UI Strings
        private string _accountUsername = string.Empty;
        private bool _rememberAccount;
        private string _accountFeedbackText = string.Empty;

        public string AccountUsername
        {
            get => _accountUsername;
            set
            {
                // Keeps RememberAccount tied to the name whenever the name changes. Typing "abc"
                // while RememberAccount is false turns it on, and blanking the name while it is
                // true turns it off. Setting RememberAccount directly never touches the name.
                if (SetProperty(ref _accountUsername, value))
                {
                    if (!string.IsNullOrWhiteSpace(value) && !_rememberAccount)
                    {
                        RememberAccount = true;
                    }
                    else if (string.IsNullOrWhiteSpace(value) && _rememberAccount)
                    {
                        RememberAccount = false;
                    }
                }
            }
        }

        public bool RememberAccount
        {
            get => _rememberAccount;
            set => SetProperty(ref _rememberAccount, value);
        }

        public string AccountFeedbackText
        {
            get => _accountFeedbackText;
            set => SetProperty(ref _accountFeedbackText, value);
        }

        private string _clientValidationStatusColorHex = "#A0AABF";

        public ResolutionOptionItem SelectedResolution
        {
            get => _selectedResolution;
            set => SetProperty(ref _selectedResolution, value);
        }

        public LanguageOptionItem SelectedLanguage
        {
            get => _selectedLanguage;
            set
            {
                // On a real language change, every text derived from Strings is re-announced. The
                // folder validation is re-run so its message appears in the new language, and the
                // saved-account feedback is rebuilt when an account is remembered.
                if (SetProperty(ref _selectedLanguage, value))
                {
                    OnPropertyChanged(nameof(Strings));
                    OnPropertyChanged(nameof(WindowTitle));
                    OnPropertyChanged(nameof(WindowSubtitle));

                    ValidateClientDirectory(_clientDirectoryPath);

                    if (RememberAccount && !string.IsNullOrWhiteSpace(AccountUsername))
                    {
                        AccountFeedbackText = Strings.SettingsAccountSavedFeedback;
                    }
                }
            }
        }

        /// <summary>
        /// Falls back to the "Eng" strings while no language is selected, as is the case before
        /// ApplyContractToVm runs.
        /// </summary>
        public LauncherLocalizedStrings Strings => LauncherI18n.GetStrings(_selectedLanguage?.Code ?? "Eng");

        public bool IsWindowMode
        {
            get => _isWindowMode;
            set
            {
                // Window and fullscreen mode are kept as opposites. Setting one true clears the
                // other, and setting one false sets the other. The other flag's field is written
                // directly with a manual notification, so its setter does not run again in return.
                if (SetProperty(ref _isWindowMode, value))
                {
                    if (value && _isFullscreenMode)
                    {
                        _isFullscreenMode = false;
                        OnPropertyChanged(nameof(IsFullscreenMode));
                    }
                    else if (!value && !_isFullscreenMode)
                    {
                        _isFullscreenMode = true;
                        OnPropertyChanged(nameof(IsFullscreenMode));
                    }
                }
            }
        }

        public bool IsFullscreenMode
        {
            get => _isFullscreenMode;
            set
            {
                if (SetProperty(ref _isFullscreenMode, value))
                {
                    if (value && _isWindowMode)
                    {
                        _isWindowMode = false;
                        OnPropertyChanged(nameof(IsWindowMode));
                    }
                    else if (!value && !_isWindowMode)
                    {
                        _isWindowMode = true;
                        OnPropertyChanged(nameof(IsWindowMode));
                    }
                }
            }
        }

        public bool SoundEffectsEnabled
        {
            get => _soundEffectsEnabled;
            set => SetProperty(ref _soundEffectsEnabled, value);
        }

        public int SoundEffectsVolume
        {
            get => _soundEffectsVolume;
            set => SetProperty(ref _soundEffectsVolume, value);
        }

        public bool MusicEnabled
        {
            get => _musicEnabled;
            set => SetProperty(ref _musicEnabled, value);
        }

        public int MusicVolume
        {
            get => _musicVolume;
            set => SetProperty(ref _musicVolume, value);
        }

        /// <summary>
        /// Both texts are formatted with the same fixed version literal.
        /// </summary>
        public string WindowTitle => string.Format(Strings.SettingsWindowTitleFormat, "v0.6.4");
        public string WindowSubtitle => string.Format(Strings.SettingsWindowSubtitleFormat, "v0.6.4");

        // ==========================================
        // Propriedades da engrenagem de pasta do cliente de jogo
        // ==========================================

        public string ClientDirectoryPath
        {
            get => _clientDirectoryPath;
            set
            {
                // Re-validates only when the path actually changes, so callers that need a fresh
                // status for an unchanged path call ValidateClientDirectory themselves.
                if (SetProperty(ref _clientDirectoryPath, value))
                {
                    ValidateClientDirectory(value);
                }
            }
        }

        public string ClientValidationStatusText
        {
            get => _clientValidationStatusText;
            set => SetProperty(ref _clientValidationStatusText, value);
        }

        public string ClientValidationStatusColorHex
        {
            get => _clientValidationStatusColorHex;
            set => SetProperty(ref _clientValidationStatusColorHex, value);
        }

        public string ClientFolderPresentationOnly
        {
            get => _clientFolderPresentationOnly;
            set => SetProperty(ref _clientFolderPresentationOnly, value);
        }

        /// <summary>
        /// Read from the settings service on every get and never announced as changed.
        /// </summary>
        public string IsolatedConfigPathDisplay => _settingsService.StorageFilePath;

        public string StatusSaveFeedback
        {
            get => _statusSaveFeedback;
            set => SetProperty(ref _statusSaveFeedback, value);
        }

        public bool IsSaving
        {
            get => _isSaving;
            private set
            {
                // Re-announces CanSave and makes the save and browse commands re-query CanExecute,
                // so their buttons disable for the duration of a save.
                if (SetProperty(ref _isSaving, value))
                {
                    OnPropertyChanged(nameof(CanSave));
                    (SaveSettingsCommand as RelayCommand)?.RaiseCanExecuteChanged();
                    (BrowseClientFolderCommand as RelayCommand)?.RaiseCanExecuteChanged();
                }
            }
        }

        public bool CanSave => !_isSaving;

        public ICommand SaveSettingsCommand { get; private set; }
        public ICommand RestoreDefaultsCommand { get; private set; }
        public ICommand CloseDialogCommand { get; private set; }
        public ICommand BrowseClientFolderCommand { get; private set; }
        public ICommand ClearAccountCommand { get; private set; }
        public ICommand CopyAccountCommand { get; private set; }

        public event EventHandler? RequestClose;

        public SettingsViewModel(ILauncherPathResolver? pathResolver = null, ISettingsStorageService? settingsService = null, ILabLogger? logger = null)
        {
            // Any missing dependency is replaced by the Core default, with the logger and settings
            // service both built on the same path resolver. The option lists must be filled before
            // LoadFromStorage runs, because ApplyContractToVm indexes into them.
            _pathResolver = pathResolver ?? new Core.Services.LauncherPathResolver(null);
            _logger = logger ?? new Core.Services.LabLogger(_pathResolver);
            _settingsService = settingsService ?? new Core.Services.RealSettingsService(_pathResolver);
            Resolutions = new ObservableCollection<ResolutionOptionItem>(LauncherCatalogs.GetSupportedResolutions());
            Languages = new ObservableCollection<LanguageOptionItem>(LauncherCatalogs.GetSupportedLanguages());

            // The async lambda runs as a fire-and-forget Action, so the command returns at the
            // first await. SaveSettingsAsync catches and reports its own exceptions.
            SaveSettingsCommand = new RelayCommand(async () => await SaveSettingsAsync(), () => CanSave);
            RestoreDefaultsCommand = new RelayCommand(RestoreDefaults, () => CanSave);
            BrowseClientFolderCommand = new RelayCommand(BrowseClientFolder, () => CanSave);
            ClearAccountCommand = new RelayCommand(ClearAccount, () => CanSave);
            CopyAccountCommand = new RelayCommand(CopyAccount);

            CloseDialogCommand = new RelayCommand(() => RequestClose?.Invoke(this, EventArgs.Empty));

            LoadFromStorage();
        }

        public SettingsViewModel(ISettingsStorageService settingsService, ILabLogger? logger = null) : this(null, settingsService, logger)
        {
        }

        public void LoadFromStorage()
        {
            // Blocks the calling thread, here the constructor's, until loading completes. Running
            // the load on the thread pool keeps its continuations off any captured UI context
            // while this thread waits.
            LauncherSettingsContract contract = Task.Run(async () =>
            {
                return await _settingsService.LoadSettingsAsync(CancellationToken.None).ConfigureAwait(false);
            }).GetAwaiter().GetResult();

            ApplyContractToVm(contract);
            StatusSaveFeedback = Strings.SettingsLoadedFeedback;
        }

        private void ApplyContractToVm(LauncherSettingsContract contract)
        {
            int resIndex = contract.ResolutionIndex;
            // An out-of-range stored index falls back to the first resolution. For example, index
            // 7 with five resolutions selects Resolutions[0].
            if (resIndex < 0 || resIndex >= Resolutions.Count) resIndex = 0;
            SelectedResolution = Resolutions[resIndex];

            // The stored code is normalized and then matched case-insensitively, and any unmatched
            // code selects Languages[0]. The language is applied before the other fields, so the
            // feedback strings set below already use it.
            string langCode = LauncherI18n.NormalizeLanguageCode(contract.LanguageCode);
            LanguageOptionItem targetLang = Languages[0];
            foreach (var l in Languages)
            {
                if (string.Equals(l.Code, langCode, StringComparison.OrdinalIgnoreCase))
                {
                    targetLang = l;
                    break;
                }
            }
            SelectedLanguage = targetLang;

            // Both fields are written directly so that the mutual-exclusion setters cannot rewrite
            // the stored pair, and both are announced afterwards.
            _isWindowMode = contract.IsWindowMode;
            _isFullscreenMode = contract.IsFullscreenMode;
            OnPropertyChanged(nameof(IsWindowMode));
            OnPropertyChanged(nameof(IsFullscreenMode));

            SoundEffectsEnabled = contract.SoundEffectsEnabled;
            SoundEffectsVolume = contract.SoundEffectsVolume;
            MusicEnabled = contract.MusicEnabled;
            MusicVolume = contract.MusicVolume;

            // RememberAccount is applied before the name, whose setter may then override it when
            // the name changes. For example, a stored RememberAccount of false with the name "abc"
            // ends up true.
            RememberAccount = contract.RememberAccount;
            AccountUsername = contract.SavedAccountUsername ?? string.Empty;
            AccountFeedbackText = RememberAccount && !string.IsNullOrWhiteSpace(AccountUsername)
                ? Strings.SettingsAccountSavedFeedback
                : string.Empty;

            string diskPath = contract.ClientDirectoryPath;

            // Se o caminho salvo estiver vazio ou não existir no disco, inicia colocando a pasta raiz por padrão
            if (string.IsNullOrWhiteSpace(diskPath) || !Directory.Exists(diskPath))
            {
                diskPath = _pathResolver?.ClientWorkingDirectory ?? string.Empty;
            }

            // The explicit validation covers the case where the path equals the current value,
            // which the setter skips.
            ClientDirectoryPath = diskPath;
            ValidateClientDirectory(ClientDirectoryPath);

            // The label is the last path segment after trailing separators are trimmed. For
            // example, "C:\Games\Client\" gives "Client". The stored label is used only when the
            // path is blank.
            ClientFolderPresentationOnly = !string.IsNullOrWhiteSpace(ClientDirectoryPath)
                ? Path.GetFileName(ClientDirectoryPath.TrimEnd('\\', '/'))
                : contract.ClientFolderPresentationOnly;
        }

        /// <summary>
        /// Abre a caixa de diálogo de seleção de diretórios moderna do Windows para escolha da pasta do cliente.
        /// </summary>
        private void BrowseClientFolder()
        {
            // Any failure opening the dialog is logged as a warning and not otherwise shown to the
            // user.
            try
            {
                var dialog = new Microsoft.Win32.OpenFolderDialog
                {
                    Title = Strings.SettingsBrowseDialogTitle,
                    InitialDirectory = !string.IsNullOrWhiteSpace(ClientDirectoryPath) && Directory.Exists(ClientDirectoryPath)
                        ? ClientDirectoryPath
                        : AppDomain.CurrentDomain.BaseDirectory
                };

                if (dialog.ShowDialog() == true)
                {
                    // Assigning through the property triggers validation of the newly chosen
                    // folder.
                    ClientDirectoryPath = dialog.FolderName;
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn("SettingsViewModel", "Aviso ao abrir diálogo de pasta: " + ex.Message);
            }
        }

        /// <summary>
        /// Analisa os arquivos físicos esperados na pasta raiz e atualiza o feedback textual e cor da UI.
        /// </summary>
        public void ValidateClientDirectory(string path)
        {
            // The checks run in a fixed order: a blank path gives a neutral status, a missing
            // folder red, neither StartGame.exe nor Main.exe orange, and no Data folder red.
            // Otherwise the status is cyan and names StartGame.exe, which is preferred when both
            // executables exist.
            if (string.IsNullOrWhiteSpace(path))
            {
                ClientValidationStatusText = Strings.SettingsFolderEmptyWarn;
                ClientValidationStatusColorHex = "#A0AABF";
                return;
            }

            if (!Directory.Exists(path))
            {
                ClientValidationStatusText = Strings.SettingsFolderNotFoundErr;
                ClientValidationStatusColorHex = "#EF5350";
                return;
            }

            string startGameExePath = Path.Combine(path, "StartGame.exe");
            string mainExePath = Path.Combine(path, "Main.exe");
            string dataPath = Path.Combine(path, "Data");

            bool hasStartGame = File.Exists(startGameExePath);
            bool hasMain = File.Exists(mainExePath);
            bool hasData = Directory.Exists(dataPath);

            if (!hasStartGame && !hasMain)
            {
                ClientValidationStatusText = Strings.SettingsFolderNoExeErr;
                ClientValidationStatusColorHex = "#FF9800";
                return;
            }

            if (!hasData)
            {
                ClientValidationStatusText = Strings.SettingsFolderNoDataErr;
                ClientValidationStatusColorHex = "#EF5350";
                return;
            }

            string fileName = hasStartGame ? "StartGame.exe" : "Main.exe";
            ClientValidationStatusText = string.Format(Strings.SettingsFolderValidFormat, fileName);
            ClientValidationStatusColorHex = "#00E5FF";
        }

        public async Task SaveSettingsAsync()
        {
            // The guard and the flag are set before the first await, so a second call made while a
            // save is pending returns immediately.
            if (IsSaving) return;
            IsSaving = true;
            StatusSaveFeedback = Strings.SettingsSavingFeedback;

            try
            {
                // The label is recomputed only from an existing folder; otherwise the previous
                // label is kept.
                string folderName = !string.IsNullOrWhiteSpace(ClientDirectoryPath) && Directory.Exists(ClientDirectoryPath)
                    ? Path.GetFileName(ClientDirectoryPath.TrimEnd('\\', '/'))
                    : ClientFolderPresentationOnly;

                // The net effect is that the stored name is the trimmed name, and the remember
                // flag is true exactly when that trimmed name is non-blank. For example, "  " with
                // the checkbox on stores "" and false.
                string cleanAccount = AccountUsername?.Trim() ?? string.Empty;
                bool doRemember = RememberAccount || !string.IsNullOrWhiteSpace(cleanAccount);
                cleanAccount = doRemember ? cleanAccount : string.Empty;
                if (string.IsNullOrWhiteSpace(cleanAccount))
                {
                    doRemember = false;
                }

                // Written back so the checkbox shows what is stored.
                RememberAccount = doRemember;

                string normalizedLang = LauncherI18n.NormalizeLanguageCode(SelectedLanguage?.Code ?? "Eng");

                var contract = new LauncherSettingsContract
                {
                    ResolutionIndex = SelectedResolution?.Index ?? 0,
                    ResolutionLabel = SelectedResolution?.DisplayLabel ?? "800 x 600 (SVGA - 4:3)",
                    IsWindowMode = IsWindowMode,
                    IsFullscreenMode = IsFullscreenMode,
                    SoundEffectsEnabled = SoundEffectsEnabled,
                    SoundEffectsVolume = SoundEffectsVolume,
                    MusicEnabled = MusicEnabled,
                    MusicVolume = MusicVolume,
                    LanguageCode = normalizedLang,
                    LanguageDisplay = LauncherI18n.GetLanguageDisplayName(normalizedLang),
                    ClientFolderPresentationOnly = folderName,
                    ClientDirectoryPath = ClientDirectoryPath ?? string.Empty,
                    RememberAccount = doRemember,
                    SavedAccountUsername = cleanAccount
                };

                // Refresh working directory with UI path
                if (!string.IsNullOrWhiteSpace(ClientDirectoryPath) && Directory.Exists(ClientDirectoryPath))
                {
                    _pathResolver?.SetClientWorkingDirectory(ClientDirectoryPath);
                }

                var applier = new ClientGameConfigApplier(_logger);

                // The values are captured on the calling thread, so the pool-thread work uses the
                // values from when the save began and does not read the view model.
                string? workingDir = _pathResolver?.ClientWorkingDirectory;
                var res = SelectedResolution;
                bool winMode = IsWindowMode;
                bool sOn = SoundEffectsEnabled;
                int sVol = SoundEffectsVolume;
                bool mOn = MusicEnabled;
                int mVol = MusicVolume;

                ConfigApplyResult? applyResult = null;
                // The settings file is saved first. The game config is written only when the
                // working directory exists, so applyResult stays null otherwise.
                // ConfigureAwait(true) resumes on the captured context for the status updates that
                // follow.
                await Task.Run(async () =>
                {
                    await _settingsService.SaveSettingsAsync(contract, CancellationToken.None).ConfigureAwait(false);

                    if (!string.IsNullOrWhiteSpace(workingDir) && Directory.Exists(workingDir))
                    {
                        applyResult = await applier.ApplyConfigurationAsync(
                            workingDir,
                            res,
                            winMode,
                            sOn,
                            sVol,
                            mOn,
                            mVol,
                            cleanAccount,
                            doRemember,
                            CancellationToken.None,
                            normalizedLang).ConfigureAwait(false);
                    }
                }).ConfigureAwait(true);

                // A null result, where no config was applied, is reported as a plain success.
                if (applyResult is { GameWasRunning: true })
                {
                    StatusSaveFeedback = Strings.SettingsSavedGameRunningFeedback;
                }
                else
                {
                    StatusSaveFeedback = Strings.SettingsSavedSuccessFeedback;
                }
            }
            catch (Exception ex)
            {
                // A failure in either the save or the apply is logged and its message shown. The
                // finally block then re-enables the commands.
                _logger?.Error("SettingsViewModel", "Erro ao salvar configurações", ex);
                StatusSaveFeedback = string.Format(Strings.SettingsSaveErrorFormat, ex.Message);
            }
            finally
            {
                IsSaving = false;
            }
        }

        public void SaveSettings()
        {
            // Blocks the caller until the whole save, including the game-config write, finishes.
            Task.Run(async () => await SaveSettingsAsync()).GetAwaiter().GetResult();
        }

        public void ClearAccount()
        {
            // Clearing the name already turns RememberAccount off when it was on. The explicit
            // assignment also covers a name that was already empty.
            AccountUsername = string.Empty;
            RememberAccount = false;
            AccountFeedbackText = Strings.SettingsAccountClearedFeedback;
        }

        public void CopyAccount()
        {
            // Does nothing for a blank name. A clipboard failure shows an error text instead of
            // throwing.
            if (!string.IsNullOrWhiteSpace(AccountUsername))
            {
                try
                {
                    System.Windows.Clipboard.SetText(AccountUsername.Trim());
                    AccountFeedbackText = string.Format(Strings.SettingsAccountCopiedFormat, AccountUsername.Trim());
                }
                catch
                {
                    AccountFeedbackText = Strings.DetailClipboardError;
                }
            }
        }

        public void RestoreDefaults()
        {
            // Ignored while a save is in progress. The defaults are applied in memory only and are
            // not persisted until the next save. ClearAccount then empties the account whatever
            // the defaults hold, and overwrites the account feedback.
            if (IsSaving) return;
            var defaults = LauncherSettingsContract.CreateDefault();
            ApplyContractToVm(defaults);
            ClearAccount();
            StatusSaveFeedback = Strings.SettingsDefaultsRestoredFeedback;
        }
    }
}
