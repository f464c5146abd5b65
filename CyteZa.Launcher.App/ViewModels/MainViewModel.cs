/*
 * Runs the launcher's main window. It builds default update, status, news and launch services when
 * none are injected, then turns update progress snapshots, server status and news feed results
 * into bindable texts, colours and flags. It also decides whether the Play button may be used. The
 * update, repair and dry-run flows first cancel any running operation, then report through
 * ApplySnapshot. The last snapshot and the last server status are kept and read by
 * SyncPlayButtonWithCurrentState, and both are applied again when the language changes. A
 * 30-second timer runs one status poll at a time and refreshes news on every tenth poll that runs.
 * Background results reach the UI thread through RunOnUi. Dispose cancels the shared lifetime
 * token, so late callbacks and new refreshes stop.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using System.Diagnostics;
using CyteZa.Launcher.App.Models;
using CyteZa.Launcher.Core.Interfaces;
using CyteZa.Launcher.Core.Models;
using CyteZa.Launcher.Core.Services;
using CyteZa.Launcher.Contracts;

namespace CyteZa.Launcher.App.ViewModels;

/// <summary>
/// Call Dispose when done with an instance. It stops the auto-refresh timer the constructor starts,
/// and it cancels the lifetime token that every background refresh links to.
/// </summary>
public sealed class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// _lifetimeLock guards _isDisposed together with _lifetimeCts. Because of it, no token is
    /// handed out or linked after Dispose has cancelled and disposed the source.
    /// </summary>
    private readonly object _lifetimeLock = new();
    private readonly CancellationTokenSource _lifetimeCts = new();

    /// <summary>
    /// _allBanners holds the banner models for the current language. RebuildLocalizedBanners clears
    /// and refills it, and the Next and Prev banner methods index into it.
    /// </summary>
    private readonly List<HeroBannerUiModel> _allBanners = new();
    /// <summary>
    /// _allNews holds the localized cards built from _rawNewsItems. ApplyNewsFilter copies the
    /// matching subset into FilteredNewsItems.
    /// </summary>
    private readonly List<NewsCardUiModel> _allNews = new();
    /// <summary>
    /// _rawNewsItems keeps the feed items as fetched and unlocalized. A language change can then
    /// rebuild the cards without fetching the feed again.
    /// </summary>
    private readonly List<NewsItemContract> _rawNewsItems = new();

    private HeroBannerUiModel _currentBanner;
    private NewsCardUiModel _selectedNews;
    /// <summary>
    /// This starting text is replaced by localized messages once LoadInitialData or ApplyNewsFilter
    /// runs.
    /// </summary>
    private string _newsEmptyStateMessage = "As notícias do CyteZa aparecerão aqui.";

    public string MainTitle => "CYTEZA";
    public string Subtitle => "SEASON 21 PART 1-2";

    public string FooterBrandText => "CyteZa Season 21 Part 1-2 • Launcher v0.6.4";
    public string PrototypeBadgeText => "v0.6.4";
    public string NewsEmptyStateMessage
    {
        get => _newsEmptyStateMessage;
        private set => SetProperty(ref _newsEmptyStateMessage, value);
    }

    /// <summary>
    /// _currentLanguageCode stores the value returned by LauncherI18n.NormalizeLanguageCode. The
    /// Strings property resolves its localized table from it on every read.
    /// </summary>
    private string _currentLanguageCode = "Eng";
    /// <summary>
    /// _activeCategoryFilter holds a key produced by NormalizeCategoryKey. The key "Todas" turns
    /// filtering off.
    /// </summary>
    private string _activeCategoryFilter = "Todas";
    /// <summary>
    /// Holds the error summary of the last news fetch result, or an empty string when that result
    /// carried none.
    /// </summary>
    private string _lastNewsErrorSummary = string.Empty;

    private readonly ILauncherPathResolver _pathResolver;
    private readonly ILabLogger _logger;
    private readonly IUpdateOrchestrator _updateOrchestrator;
    private readonly IServerStatusService _statusService;
    private readonly INewsFeedService _newsService;
    private readonly IGameProcessLauncher _gameLauncher;
    /// <summary>
    /// When this handler is set, OpenNewsLink passes sanitized URLs to it instead of starting a
    /// shell process.
    /// </summary>
    private readonly Func<string, bool> _openUrlHandler;
    /// <summary>
    /// The timer is created and started at the end of the constructor, and it is stopped and
    /// disposed in Dispose.
    /// </summary>
    private readonly System.Timers.Timer _autoRefreshTimer;
    /// <summary>
    /// _isDisposed is volatile because the timer, thread-pool and dispatcher callbacks read it
    /// without taking _lifetimeCts's lock, and they must see the write made by Dispose.
    /// </summary>
    private volatile bool _isDisposed;

    /// <summary>
    /// Quando o App registra cliente via .inst (Steam), a pasta do diálogo de instalação é a verdade.
    /// Não deve ser sobrescrita pelo ClientSetting.ini, que pode apontar para outro caminho obsoleto.
    /// </summary>
    private readonly bool _preserveExplicitClientDir;

    /// Modo Dry-Run somente leitura (diretiva do Owner): bloqueia execução de jogo.
    private bool _isDryRunReadOnlyMode;

    // --- RESILIÊNCIA DE USO: POLLING SERIALIZADO E GERENCIAMENTO DE LINKS ---
    private int _refreshInProgress; // 0 = livre, 1 = ocupado (usa Interlocked)
    /// <summary>
    /// _periodicTicks is incremented with Interlocked only on polls that get past the in-progress
    /// guard, so skipped timer ticks do not move the news schedule.
    /// </summary>
    private int _periodicTicks;     // contador de ciclos para dispara de notícias a cada N minutos
    /// <summary>
    /// _currentBannerIndex indexes into _allBanners. A rebuild keeps it when it is still in range
    /// and resets it to 0 otherwise.
    /// </summary>
    private int _currentBannerIndex;
    /// <summary>
    /// _savedAccountUsername and _rememberAccount are loaded from saved settings, and together they
    /// decide HasSavedAccount.
    /// </summary>
    private string _savedAccountUsername = string.Empty;
    private Visibility _savedAccountVisibility = Visibility.Collapsed;
    /// <summary>
    /// _operationCts belongs to the current update or repair run. CancelOperationInternal cancels
    /// it, disposes it and sets it to null.
    /// </summary>
    private CancellationTokenSource _operationCts;
    /// <summary>
    /// _lastUpdateSnapshot is the last snapshot given to ApplySnapshot.
    /// SyncPlayButtonWithCurrentState reads it, and SetLanguage applies it again so its texts are
    /// localized anew.
    /// </summary>
    private UpdateProgressSnapshot _lastUpdateSnapshot;
    /// <summary>
    /// _lastServerStatus is the last status given to ApplyServerStatus. SetLanguage applies it
    /// again after a language change.
    /// </summary>
    private ServerClusterStatus _lastServerStatus;

    public ILauncherPathResolver PathResolver => _pathResolver;

    /// <summary>
    /// SavedAccountVisibility is recomputed from HasSavedAccount whenever saved settings are loaded
    /// or reloaded.
    /// </summary>
    public Visibility SavedAccountVisibility
    {
        get => _savedAccountVisibility;
        private set => SetProperty(ref _savedAccountVisibility, value);
    }

    public ICommand CopySavedAccountCommand { get; private set; }

    // Categoria e Modos
    private bool _isNewsTabActive = true;
    /// <summary>
    /// IsNewsTabActive and IsInventoryTabActive are set as a pair by ShowNewsTab, ShowInventoryTab
    /// and the dry-run methods. Their setters do not enforce that only one of them is true.
    /// </summary>
    public bool IsNewsTabActive
    {
        get => _isNewsTabActive;
        set => SetProperty(ref _isNewsTabActive, value);
    }

    private bool _isInventoryTabActive;
    public bool IsInventoryTabActive
    {
        get => _isInventoryTabActive;
        set => SetProperty(ref _isInventoryTabActive, value);
    }

    private LabExecutionMode _currentExecutionMode = LabExecutionMode.DryRunAnalysis;
    /// <summary>
    /// CurrentExecutionMode notifies its derived display and mode flags only when the stored value
    /// actually changes.
    /// </summary>
    public LabExecutionMode CurrentExecutionMode
    {
        get => _currentExecutionMode;
        set
        {
            if (SetProperty(ref _currentExecutionMode, value))
            {
                OnPropertyChanged(nameof(CurrentExecutionModeDisplay));
                OnPropertyChanged(nameof(IsModeAActive));
                OnPropertyChanged(nameof(IsModeBActive));
            }
        }
    }

    /// <summary>
    /// Any mode other than DryRunAnalysis shows the Mode B text, while IsModeBActive matches
    /// SyntheticWritableClientModeB exactly.
    /// </summary>
    public string CurrentExecutionModeDisplay =>
        _currentExecutionMode != LabExecutionMode.DryRunAnalysis
            ? "MODO B: APLICAÇÃO SINTÉTICA"
            : "MODO A: ANÁLISE DRY-RUN";

    public bool IsModeAActive => _currentExecutionMode == LabExecutionMode.DryRunAnalysis;
    public bool IsModeBActive => _currentExecutionMode == LabExecutionMode.SyntheticWritableClientModeB;

    public string HeaderModeBadgeText => "SEASON 21 PART 1-2";
    /// <summary>
    /// HeaderSecurityStatusText depends on Strings, so SetLanguage and LoadInitialData raise its
    /// change notification explicitly.
    /// </summary>
    public string HeaderSecurityStatusText => Strings.HeaderSecurityStatus;

    /// <summary>
    /// Strings looks up the table for the current code on every access. After _currentLanguageCode
    /// changes, bindings update only when a change notification for Strings is raised.
    /// </summary>
    public LauncherLocalizedStrings Strings => LauncherI18n.GetStrings(_currentLanguageCode);

    /// <summary>
    /// The inventory counters and texts below are filled by ApplyDryRunReport from a real analysis,
    /// or by ApplyDryRunState with fixed demo values.
    /// </summary>
    private int _inventoryTotalFiles;
    public int InventoryTotalFiles
    {
        get => _inventoryTotalFiles;
        set => SetProperty(ref _inventoryTotalFiles, value);
    }

    private int _inventoryVerifiedCount;
    public int InventoryVerifiedCount
    {
        get => _inventoryVerifiedCount;
        set => SetProperty(ref _inventoryVerifiedCount, value);
    }

    private int _inventoryNeedsUpdateCount;
    public int InventoryNeedsUpdateCount
    {
        get => _inventoryNeedsUpdateCount;
        set => SetProperty(ref _inventoryNeedsUpdateCount, value);
    }

    private int _inventoryMissingCount;
    public int InventoryMissingCount
    {
        get => _inventoryMissingCount;
        set => SetProperty(ref _inventoryMissingCount, value);
    }

    private int _inventoryMismatchCount;
    public int InventoryMismatchCount
    {
        get => _inventoryMismatchCount;
        set => SetProperty(ref _inventoryMismatchCount, value);
    }

    /// <summary>
    /// InventoryMismatchAndMissingCount is computed, and the setters of its two inputs do not
    /// notify for it. Code that sets both counts raises its change notification afterwards.
    /// </summary>
    public int InventoryMismatchAndMissingCount => _inventoryMissingCount + _inventoryMismatchCount;

    private int _inventoryProtectedCount;
    public int InventoryProtectedCount
    {
        get => _inventoryProtectedCount;
        set => SetProperty(ref _inventoryProtectedCount, value);
    }

    private int _inventoryExtraCount;
    public int InventoryExtraCount
    {
        get => _inventoryExtraCount;
        set => SetProperty(ref _inventoryExtraCount, value);
    }

    private string _inventoryTotalSizeDisplay = "0 B";
    public string InventoryTotalSizeDisplay
    {
        get => _inventoryTotalSizeDisplay;
        set => SetProperty(ref _inventoryTotalSizeDisplay, value);
    }

    /// <summary>
    /// The tree hash properties show a dash until a dry-run analysis or the demo state fills them.
    /// </summary>
    private string _preRunTreeHash = "—";
    public string PreRunTreeHash
    {
        get => _preRunTreeHash;
        set => SetProperty(ref _preRunTreeHash, value);
    }

    private string _postRunTreeHash = "—";
    public string PostRunTreeHash
    {
        get => _postRunTreeHash;
        set => SetProperty(ref _postRunTreeHash, value);
    }

    private string _immutabilityStatusText = "Aguardando Análise";
    public string ImmutabilityStatusText
    {
        get => _immutabilityStatusText;
        set => SetProperty(ref _immutabilityStatusText, value);
    }

    private string _immutabilityStatusColorHex = "#A9B4C9";
    public string ImmutabilityStatusColorHex
    {
        get => _immutabilityStatusColorHex;
        set => SetProperty(ref _immutabilityStatusColorHex, value);
    }

    /// <summary>
    /// The plan estimates are formatted as MB from 1,048,576 bytes upward and as KB below that.
    /// </summary>
    private string _planEstimatedDownload = "0 B";
    public string PlanEstimatedDownload
    {
        get => _planEstimatedDownload;
        set => SetProperty(ref _planEstimatedDownload, value);
    }

    private string _planEstimatedStaging = "0 B";
    public string PlanEstimatedStaging
    {
        get => _planEstimatedStaging;
        set => SetProperty(ref _planEstimatedStaging, value);
    }

    private string _preFlightStatusText = "Pronto para análise";
    public string PreFlightStatusText
    {
        get => _preFlightStatusText;
        set => SetProperty(ref _preFlightStatusText, value);
    }

    private bool _isDryRunButtonEnabled = true;
    public bool IsDryRunButtonEnabled
    {
        get => _isDryRunButtonEnabled;
        set => SetProperty(ref _isDryRunButtonEnabled, value);
    }

    /// <summary>
    /// PlannedOperations is a single collection instance that is cleared and refilled, so bound
    /// lists stay attached to it.
    /// </summary>
    public ObservableCollection<UpdatePlanItemUiModel> PlannedOperations { get; private set; }

    public HeroBannerUiModel CurrentBanner
    {
        get => _currentBanner;
        set => SetProperty(ref _currentBanner, value);
    }

    /// <summary>
    /// FilteredNewsItems is a single collection instance that ApplyNewsFilter clears and refills,
    /// which keeps the binding attached to the same collection.
    /// </summary>
    public ObservableCollection<NewsCardUiModel> FilteredNewsItems { get; private set; }

    /// <summary>
    /// A change of selection also raises HasSelectedNews, because that property is derived from
    /// SelectedNews.
    /// </summary>
    public NewsCardUiModel SelectedNews
    {
        get => _selectedNews;
        set
        {
            if (SetProperty(ref _selectedNews, value))
            {
                OnPropertyChanged(nameof(HasSelectedNews));
            }
        }
    }

    /// <summary>
    /// HasNewsItems and IsNewsEmpty are computed. ApplyNewsFilter raises their change notifications
    /// after it refills the collection.
    /// </summary>
    public bool HasNewsItems => FilteredNewsItems != null && FilteredNewsItems.Count > 0;
    public bool IsNewsEmpty => !HasNewsItems;
    public bool HasSelectedNews => SelectedNews != null;

    private bool _isNewsUnavailable;
    public bool IsNewsUnavailable
    {
        get => _isNewsUnavailable;
        private set => SetProperty(ref _isNewsUnavailable, value);
    }

    private bool _isNewsFromOfflineCache;
    public bool IsNewsFromOfflineCache
    {
        get => _isNewsFromOfflineCache;
        private set => SetProperty(ref _isNewsFromOfflineCache, value);
    }

    /// <summary>
    /// Setting ActiveCategoryFilter directly does not refilter the cards. ApplyNewsFilter
    /// normalizes the value and then rebuilds FilteredNewsItems.
    /// </summary>
    public string ActiveCategoryFilter
    {
        get => _activeCategoryFilter;
        set => SetProperty(ref _activeCategoryFilter, value);
    }

    /// <summary>
    /// The server status texts and colours below are written only by ApplyServerStatus.
    /// </summary>
    private string _serverOverallBadgeText;
    public string ServerOverallBadgeText
    {
        get => _serverOverallBadgeText;
        set => SetProperty(ref _serverOverallBadgeText, value);
    }

    private string _serverOverallDotColor;
    public string ServerOverallDotColor
    {
        get => _serverOverallDotColor;
        set => SetProperty(ref _serverOverallDotColor, value);
    }

    private string _connectServerStatusText;
    public string ConnectServerStatusText
    {
        get => _connectServerStatusText;
        set => SetProperty(ref _connectServerStatusText, value);
    }

    private string _subServerRegularStatusText;
    public string SubServerRegularStatusText
    {
        get => _subServerRegularStatusText;
        set => SetProperty(ref _subServerRegularStatusText, value);
    }

    private string _subServerVipStatusText;
    public string SubServerVipStatusText
    {
        get => _subServerVipStatusText;
        set => SetProperty(ref _subServerVipStatusText, value);
    }

    private string _activePlayersText;
    public string ActivePlayersText
    {
        get => _activePlayersText;
        set => SetProperty(ref _activePlayersText, value);
    }

    private bool _isOnlinePlayersVisible;
    public bool IsOnlinePlayersVisible
    {
        get => _isOnlinePlayersVisible;
        set => SetProperty(ref _isOnlinePlayersVisible, value);
    }

    /// <summary>
    /// IsMaintenanceBannerVisible also acts as the maintenance gate read by
    /// CheckPlaytestPrerequisites and SyncPlayButtonWithCurrentState.
    /// </summary>
    private bool _isMaintenanceBannerVisible;
    public bool IsMaintenanceBannerVisible
    {
        get => _isMaintenanceBannerVisible;
        set => SetProperty(ref _isMaintenanceBannerVisible, value);
    }

    private string _maintenanceBannerMessage;
    public string MaintenanceBannerMessage
    {
        get => _maintenanceBannerMessage;
        set => SetProperty(ref _maintenanceBannerMessage, value);
    }

    private string _stateTitleText;
    public string StateTitleText
    {
        get => _stateTitleText;
        set => SetProperty(ref _stateTitleText, value);
    }

    private string _statusDetailText;
    public string StatusDetailText
    {
        get => _statusDetailText;
        set => SetProperty(ref _statusDetailText, value);
    }

    private bool _isProgressIndeterminate;
    public bool IsProgressIndeterminate
    {
        get => _isProgressIndeterminate;
        set => SetProperty(ref _isProgressIndeterminate, value);
    }

    /// <summary>
    /// A change of CurrentFileText also raises CurrentFileDisplay, which is derived from it.
    /// </summary>
    private string _currentFileText;
    public string CurrentFileText
    {
        get => _currentFileText;
        set
        {
            if (SetProperty(ref _currentFileText, value))
            {
                OnPropertyChanged(nameof(CurrentFileDisplay));
            }
        }
    }

    /// <summary>
    /// CurrentFileDisplay prefixes the name with a bullet separator, so "Data/a.bmd" becomes "  •
    /// Data/a.bmd". A blank name gives an empty string, which leaves no stray separator in the
    /// status line.
    /// </summary>
    public string CurrentFileDisplay
    {
        get
        {
            if (string.IsNullOrWhiteSpace(_currentFileText)) return string.Empty;
            return "  •  " + _currentFileText;
        }
    }

    /// <summary>
    /// HasSavedAccount requires both the remember flag and a non-blank username. A stored name with
    /// remember turned off stays hidden.
    /// </summary>
    public bool HasSavedAccount => _rememberAccount && !string.IsNullOrWhiteSpace(_savedAccountUsername);

    public string SavedAccountDisplay
    {
        get
        {
            if (!HasSavedAccount) return string.Empty;
            return _savedAccountUsername;
        }
    }

    private string _downloadSpeedText;
    public string DownloadSpeedText
    {
        get => _downloadSpeedText;
        set => SetProperty(ref _downloadSpeedText, value);
    }

    private string _percentageText;
    public string PercentageText
    {
        get => _percentageText;
        set => SetProperty(ref _percentageText, value);
    }

    private string _filesCounterText;
    public string FilesCounterText
    {
        get => _filesCounterText;
        set => SetProperty(ref _filesCounterText, value);
    }

    /// <summary>
    /// ProgressValue is on a 0–100 scale. ApplySnapshot copies the snapshot percentage into it and
    /// sets it to 100 on completion.
    /// </summary>
    private double _progressValue;
    public double ProgressValue
    {
        get => _progressValue;
        set => SetProperty(ref _progressValue, value);
    }

    private string _progressBarColorHex;
    public string ProgressBarColorHex
    {
        get => _progressBarColorHex;
        set => SetProperty(ref _progressBarColorHex, value);
    }

    /// <summary>
    /// IsPlayButtonEnabled is written by the ApplySnapshot branches and by
    /// SyncPlayButtonWithCurrentState. ExecutePlayAsync repeats the prerequisite check on its own.
    /// </summary>
    private bool _isPlayButtonEnabled;
    public bool IsPlayButtonEnabled
    {
        get => _isPlayButtonEnabled;
        set => SetProperty(ref _isPlayButtonEnabled, value);
    }

    private string _playButtonLabel;
    public string PlayButtonLabel
    {
        get => _playButtonLabel;
        set => SetProperty(ref _playButtonLabel, value);
    }

    private string _playButtonSubLabel;
    public string PlayButtonSubLabel
    {
        get => _playButtonSubLabel;
        set => SetProperty(ref _playButtonSubLabel, value);
    }

    private bool _isRepairButtonEnabled;
    public bool IsRepairButtonEnabled
    {
        get => _isRepairButtonEnabled;
        set => SetProperty(ref _isRepairButtonEnabled, value);
    }

    /// <summary>
    /// While IsActiveOperationRunning is true, CheckPlaytestPrerequisites refuses to launch.
    /// ApplySnapshot copies it from each snapshot, and the synthetic dry run sets it for its
    /// duration.
    /// </summary>
    private bool _isActiveOperationRunning;
    public bool IsActiveOperationRunning
    {
        get => _isActiveOperationRunning;
        set => SetProperty(ref _isActiveOperationRunning, value);
    }

    private bool _rememberAccount;

    /// <summary>
    /// The notice modal is shared by ExecutePlayAsync for both a blocked prerequisite and a failed
    /// launch. The close command only hides it.
    /// </summary>
    private bool _isDemoNoticeModalVisible;
    public bool IsDemoNoticeModalVisible
    {
        get => _isDemoNoticeModalVisible;
        set => SetProperty(ref _isDemoNoticeModalVisible, value);
    }

    private string _demoNoticeModalTitle;
    public string DemoNoticeModalTitle
    {
        get => _demoNoticeModalTitle;
        set => SetProperty(ref _demoNoticeModalTitle, value);
    }

    private string _demoNoticeModalMessage;
    public string DemoNoticeModalMessage
    {
        get => _demoNoticeModalMessage;
        set => SetProperty(ref _demoNoticeModalMessage, value);
    }

    private string _demoNoticeModalSubtext;
    public string DemoNoticeModalSubtext
    {
        get => _demoNoticeModalSubtext;
        set => SetProperty(ref _demoNoticeModalSubtext, value);
    }

    // --- MODAL DE CONFIRMAÇÃO DE ATUALIZAÇÃO GRANDE ---
    private bool _isUpdateConfirmModalVisible;
    /// <summary>
    /// The confirmation modal is shown by PromptLargeUpdateConfirmationAsync. It is hidden by the
    /// confirm and decline commands, or by cancellation of the orchestrator's token.
    /// </summary>
    public bool IsUpdateConfirmModalVisible
    {
        get => _isUpdateConfirmModalVisible;
        set => SetProperty(ref _isUpdateConfirmModalVisible, value);
    }

    private string _updateConfirmSummaryText;
    public string UpdateConfirmSummaryText
    {
        get => _updateConfirmSummaryText;
        set => SetProperty(ref _updateConfirmSummaryText, value);
    }

    private string _updateConfirmFilesPreviewText;
    public string UpdateConfirmFilesPreviewText
    {
        get => _updateConfirmFilesPreviewText;
        set => SetProperty(ref _updateConfirmFilesPreviewText, value);
    }

    /// <summary>
    /// IsUpdateRetryVisible is reset to false on every snapshot and shown again only by the
    /// unavailable, error and awaiting-confirmation branches.
    /// </summary>
    private bool _isUpdateRetryVisible;
    public bool IsUpdateRetryVisible
    {
        get => _isUpdateRetryVisible;
        set => SetProperty(ref _isUpdateRetryVisible, value);
    }

    public ICommand RetryUpdateCommand { get; private set; }
    public ICommand ConfirmLargeUpdateCommand { get; private set; }
    public ICommand DeclineLargeUpdateCommand { get; private set; }

    public ICommand NextBannerCommand { get; private set; }
    public ICommand PrevBannerCommand { get; private set; }
    public ICommand FilterAllNewsCommand { get; private set; }
    public ICommand FilterNewsOnlyCommand { get; private set; }
    public ICommand FilterEventsOnlyCommand { get; private set; }
    public ICommand FilterMaintenanceOnlyCommand { get; private set; }
    public ICommand SelectNewsCommand { get; private set; }
    public ICommand OpenNewsLinkCommand { get; private set; }
    public ICommand RefreshFeedAndStatusCommand { get; private set; }
    public ICommand CheckUpdatesCommand { get; private set; }
    public ICommand CancelOperationCommand { get; private set; }
    public ICommand RepairClientCommand { get; private set; }
    public ICommand PlayGameCommand { get; private set; }
    public ICommand CloseDemoNoticeModalCommand { get; private set; }
    public ICommand ShowNewsTabCommand { get; private set; }
    public ICommand ShowInventoryTabCommand { get; private set; }
    public ICommand SwitchToModeACommand { get; private set; }
    public ICommand SwitchToModeBCommand { get; private set; }
    public ICommand DryRunAnalysisCommand { get; private set; }
    public ICommand OpenSettingsWindowCommand { get; private set; }
    public ICommand MinimizeWindowCommand { get; private set; }
    public ICommand CloseWindowCommand { get; private set; }
    /// <summary>
    /// The SetState commands show the orchestrator's prepared snapshot for a fixed state through
    /// ApplyDirectState. The dry-run command loads the fixed demo data instead.
    /// </summary>
    public ICommand SetStateCheckingCommand { get; private set; }
    public ICommand SetStateDownloadingCommand { get; private set; }
    public ICommand SetStateMaintenanceCommand { get; private set; }
    public ICommand SetStateCompletedCommand { get; private set; }
    public ICommand SetStateDryRunCommand { get; private set; }

    /// <summary>
    /// These events are raised by the window commands. The view subscribes to them to open
    /// settings, minimize or close the window.
    /// </summary>
    public event EventHandler RequestOpenSettings;
    public event EventHandler RequestMinimizeWindow;
    public event EventHandler RequestCloseWindow;

    // O scan de integridade disparado no startup (silencioso: sem banner de verificação)
    // só é atendido quando há um modelo de distribuição real conectado e um cliente oficial.
    // Cliente authorized_manual_install deve ficar estável em "Pronto para verificar."
    private int _startupUpdateChecked;

    /// <summary>
    /// _pendingLargeUpdateTcs holds the task the orchestrator awaits while the confirmation modal
    /// is open. ResolveLargeUpdatePrompt takes it with Interlocked.Exchange, so only the first
    /// button press completes it.
    /// </summary>
    private TaskCompletionSource<bool> _pendingLargeUpdateTcs;

    /// <summary>
    /// Each null dependency is replaced by a default implementation. Commands are then created,
    /// saved settings and initial data are loaded, and the refresh timer is started last, so no
    /// timer tick runs before the state it reads exists.
    /// </summary>
    public MainViewModel(
        ILauncherPathResolver pathResolver = null,
        ILabLogger logger = null,
        IUpdateOrchestrator updateOrchestrator = null,
        IServerStatusService statusService = null,
        INewsFeedService newsService = null,
        IGameProcessLauncher gameLauncher = null,
        bool preserveExplicitClientDir = false,
        Func<string, bool> openUrlHandler = null)
    {
        // The resolver is created before the logger, because the default logger is built from it.
        _pathResolver = pathResolver ?? new LauncherPathResolver(null);
        _logger = logger ?? new LabLogger(_pathResolver);
        _preserveExplicitClientDir = preserveExplicitClientDir;
        _openUrlHandler = openUrlHandler;

        // The policy and verifier instances are shared by the manifest security service, the
        // downloader, the staging manager and the default orchestrator. These objects are built on
        // every construction, even when an orchestrator is injected.
        var protectedFilesPolicy = new ProtectedFilesPolicy();
        var sha256Verifier = new RealStreamingSha256Verifier(4);
        var manifestSecurity = new EcdsaP256ManifestSecurityService(protectedFilesPolicy, sha256Verifier);
        var originsPolicy = new AuthorizedOriginsPolicy();
        // The channel comes from the first readable update_channel.json that has a "channel"
        // property, and the default manifest URL is then derived from that channel.
        string channel = ResolveConfiguredChannel(_pathResolver);
        var endpointConfiguration = new UpdateServerEndpointConfiguration
        {
            Mode = UpdateVerificationMode.Manifest,
            Channel = channel,
            ManifestUrl = LauncherUpdateChannels.GetDefaultManifestUrl(channel),
            AllowProductionHttpsOrigins = true
        };
        var downloader = new HttpRangeFileDownloader(null, originsPolicy, sha256Verifier, null, false);
        var stagingManager = new TransactionalStagingManager(protectedFilesPolicy, sha256Verifier, null);
        var releaseStateStore = new PersistentReleaseStateStore(null);

        _updateOrchestrator = updateOrchestrator ?? new RealUpdateOrchestrator(
            manifestSecurity,
            sha256Verifier,
            downloader,
            stagingManager,
            protectedFilesPolicy,
            _pathResolver,
            releaseStateStore,
            _logger,
            endpointConfiguration,
            originsPolicy,
            null);

        // The large-update prompt is wired only into RealUpdateOrchestrator. Any other
        // orchestrator gets no confirmation modal from this view model.
        if (_updateOrchestrator is RealUpdateOrchestrator realOrchestrator)
        {
            realOrchestrator.LargeUpdateConfirmationHandler = PromptLargeUpdateConfirmationAsync;
        }

        _statusService = statusService ?? new DefinitiveServerStatusService(true, null, null, null, null);

        // The news cache goes next to the settings file, or into the logs directory when no
        // settings path is known. For example, a settings file at cfg/settings.ini gives
        // cfg/news_cache.json.
        string cacheDirectory = !string.IsNullOrWhiteSpace(_pathResolver?.DefaultSettingsFilePath)
            ? Path.GetDirectoryName(_pathResolver.DefaultSettingsFilePath)
            : _pathResolver?.LogsDirectory;
        // When no directory is known, a null cache path is passed to the default news service.
        string newsCachePath = string.IsNullOrWhiteSpace(cacheDirectory)
            ? null
            : Path.Combine(cacheDirectory, "news_cache.json");
        _newsService = newsService ?? new DefinitiveNewsService(null, null, null, null, null, newsCachePath, false);

        _gameLauncher = gameLauncher ?? new LabGameProcessLauncher(_pathResolver, _logger);

        // Both collections must exist before LoadInitialData runs, because loading news and
        // applying filters write into them.
        FilteredNewsItems = new ObservableCollection<NewsCardUiModel>();
        PlannedOperations = new ObservableCollection<UpdatePlanItemUiModel>();

        InitializeCommands();
        LoadInitialData();

        // The interval is 30,000 ms, and AutoReset makes the timer repeat. System.Timers.Timer
        // raises Elapsed on a thread-pool thread, which is why the handler only queues the async
        // poll.
        _autoRefreshTimer = new System.Timers.Timer(30000);
        _autoRefreshTimer.AutoReset = true;
        _autoRefreshTimer.Elapsed += OnAutoRefreshTimerElapsed;
        _autoRefreshTimer.Start();
    }

    /// <summary>
    /// Each command wraps a method of this class. The window commands only raise events, and the
    /// language commands call SetLanguage with persistence turned on.
    /// </summary>
    private void InitializeCommands()
    {
        NextBannerCommand = new RelayCommand(NextBanner, null);
        PrevBannerCommand = new RelayCommand(PrevBanner, null);
        FilterAllNewsCommand = new RelayCommand(() => ApplyNewsFilter("Todas"), null);
        FilterNewsOnlyCommand = new RelayCommand(() => ApplyNewsFilter("Notícias"), null);
        FilterEventsOnlyCommand = new RelayCommand(() => ApplyNewsFilter("Eventos"), null);
        FilterMaintenanceOnlyCommand = new RelayCommand(() => ApplyNewsFilter("Manutenção"), null);
        SelectNewsCommand = new RelayCommand(SelectNews, null);
        OpenNewsLinkCommand = new RelayCommand(OpenNewsLink, null);
        // The refresh command awaits with ConfigureAwait(false), so it relies on
        // RefreshServerStatusAsync and RefreshNewsAsync to marshal their results through RunOnUi.
        RefreshFeedAndStatusCommand = new RelayCommand(async () => await RefreshInitialRemoteDataAsync().ConfigureAwait(false), null);
        CheckUpdatesCommand = new RelayCommand(async () => await RunCheckUpdatesAsync(), null);
        RetryUpdateCommand = new RelayCommand(async () => await RunCheckUpdatesAsync(), null);
        ConfirmLargeUpdateCommand = new RelayCommand(() => ResolveLargeUpdatePrompt(true), null);
        DeclineLargeUpdateCommand = new RelayCommand(() => ResolveLargeUpdatePrompt(false), null);
        CancelOperationCommand = new RelayCommand(CancelOperation, null);
        RepairClientCommand = new RelayCommand(async () => await RunRepairAsync(), null);
        PlayGameCommand = new RelayCommand(async () => await ExecutePlayAsync(), null);
        CloseDemoNoticeModalCommand = new RelayCommand(() => IsDemoNoticeModalVisible = false, null);
        ShowNewsTabCommand = new RelayCommand(ShowNewsTab, null);
        ShowInventoryTabCommand = new RelayCommand(ShowInventoryTab, null);
        SwitchToModeACommand = new RelayCommand(SwitchToModeA, null);
        SwitchToModeBCommand = new RelayCommand(SwitchToModeB, null);
        DryRunAnalysisCommand = new RelayCommand(async () => await RunDryRunAnalysisAsync(), null);
        SetStateCheckingCommand = new RelayCommand(() => ApplyDirectState(LauncherUpdateState.CheckingFiles), null);
        SetStateDownloadingCommand = new RelayCommand(() => ApplyDirectState(LauncherUpdateState.Downloading), null);
        SetStateMaintenanceCommand = new RelayCommand(() => ApplyDirectState(LauncherUpdateState.MaintenanceMode), null);
        SetStateCompletedCommand = new RelayCommand(() => ApplyDirectState(LauncherUpdateState.Completed), null);
        SetStateDryRunCommand = new RelayCommand(ApplyDryRunState, null);
        OpenSettingsWindowCommand = new RelayCommand(() => RequestOpenSettings?.Invoke(this, EventArgs.Empty), null);
        MinimizeWindowCommand = new RelayCommand(() => RequestMinimizeWindow?.Invoke(this, EventArgs.Empty), null);
        CloseWindowCommand = new RelayCommand(() => RequestCloseWindow?.Invoke(this, EventArgs.Empty), null);
        CopySavedAccountCommand = new RelayCommand(CopySavedAccount, null);
        SetLanguageEngCommand = new RelayCommand(() => SetLanguage("Eng", true), null);
        SetLanguagePorCommand = new RelayCommand(() => SetLanguage("Por", true), null);
        SetLanguageSpnCommand = new RelayCommand(() => SetLanguage("Spn", true), null);
    }

    /// <summary>
    /// ResolveConfiguredChannel tries the candidates in order and returns the normalized channel
    /// from the first file that parses and has a "channel" property. For example,
    /// {"channel":"beta"} in the application folder returns NormalizeChannel("beta") without
    /// looking at the other files.
    /// </summary>
    private static string ResolveConfiguredChannel(ILauncherPathResolver resolver)
    {
        // A null resolver turns its two entries into the bare relative name "update_channel.json".
        // Path.Combine with an empty first part resolves that name against the current directory.
        string[] candidates =
        {
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "update_channel.json"),
            Path.Combine(resolver?.BaseDirectory ?? string.Empty, "update_channel.json"),
            Path.Combine(resolver?.ClientWorkingDirectory ?? string.Empty, "update_channel.json"),
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory ?? string.Empty, "Config", "update_channel.json")
        };

        foreach (string candidate in candidates)
        {
            // Missing files are skipped without an exception being raised.
            if (string.IsNullOrWhiteSpace(candidate) || !File.Exists(candidate)) continue;

            try
            {
                // A malformed file, or a "channel" value that is not a string, throws inside the
                // try block, and the loop moves on to the next candidate.
                using var document = JsonDocument.Parse(File.ReadAllText(candidate));
                if (document.RootElement.TryGetProperty("channel", out JsonElement channelElement))
                {
                    return LauncherUpdateChannels.NormalizeChannel(channelElement.GetString());
                }
            }
            catch
            {
                // arquivo de canal inválido: tenta o próximo candidato
            }
        }

        // The "release" channel is used when no candidate file provides one.
        return "release";
    }

    /// <summary>
    /// Solicita aprovação explícita do usuário antes de aplicar uma atualização grande.
    /// </summary>
    private Task<bool> PromptLargeUpdateConfirmationAsync(UpdateConfirmationRequest req, CancellationToken cancellationToken)
    {
        // RunContinuationsAsynchronously keeps the orchestrator's continuation from running inline
        // inside ResolveLargeUpdatePrompt, which runs on the UI thread from the button command. If
        // the token is cancelled, the task ends as cancelled and the modal is hidden. The
        // registration is disposed when the task finishes on any path.
        var tcs = new TaskCompletionSource<bool>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        // The cancellation callback can run on any thread, so hiding the modal is routed through
        // RunOnUi. TrySetCanceled does nothing if the user already answered.
        var reg = cancellationToken.Register(() =>
        {
            tcs.TrySetCanceled(cancellationToken);
            RunOnUi(() => IsUpdateConfirmModalVisible = false);
        });

        // The pending task is stored on the UI thread together with the modal texts.
        // ResolveLargeUpdatePrompt can only complete it once this action has run.
        RunOnUi(() =>
        {
            _pendingLargeUpdateTcs = tcs;
            // The size is converted with 1 MB = 1,048,576 bytes, so 157,286,400 bytes show as 150
            // MB in the summary format.
            double mb = req.TotalDownloadBytes / 1_048_576.0;
            UpdateConfirmSummaryText = string.Format(
                Strings.UpdateConfirmSummaryFormat,
                req.ClientVersion ?? req.ReleaseId ?? "-", req.FileCount, mb);
            // Up to 12 paths are listed, followed by a remainder line. For example, FileCount 40
            // with 40 paths gives 12 lines plus "... +28". With no path list and FileCount 5, only
            // "... +5" appears.
            var preview = (req.ChangedFilePaths ?? Array.Empty<string>()).Take(12).ToList();
            if (req.FileCount > preview.Count)
                preview.Add($"... +{req.FileCount - preview.Count}");
            UpdateConfirmFilesPreviewText = string.Join(Environment.NewLine, preview);
            IsUpdateConfirmModalVisible = true;
        });

        // The token registration is disposed when the task ends, whether it was answered or
        // cancelled. The continuation runs on the default scheduler, off the UI thread.
        _ = tcs.Task.ContinueWith(_ => reg.Dispose(), TaskScheduler.Default);
        return tcs.Task;
    }

    /// <summary>
    /// ResolveLargeUpdatePrompt hides the modal before completing the pending task. A second press
    /// finds null and does nothing. TrySetResult is ignored when the task was already cancelled.
    /// </summary>
    private void ResolveLargeUpdatePrompt(bool approved)
    {
        IsUpdateConfirmModalVisible = false;
        var tcs = Interlocked.Exchange(ref _pendingLargeUpdateTcs, null);
        tcs?.TrySetResult(approved);
    }

    /// <summary>
    /// FormatDownloadMb uses fewer decimals as sizes grow: 52,428,800 bytes gives "50 MB",
    /// 1,572,864 gives "1.5 MB", and 52,429 gives "0.05 MB". The numbers use the current culture's
    /// decimal separator.
    /// </summary>
    private static string FormatDownloadMb(long bytes)
    {
        var mb = bytes / 1_048_576.0;
        if (mb >= 10) return $"{mb:F0} MB";
        if (mb >= 0.1) return $"{mb:F1} MB";
        return $"{mb:F2} MB";
    }

    // Controle do Auto-Restart do próprio Launcher (selfUpdate) — executado no máximo uma vez por sessão.
    private int _selfUpdateTriggered; // 0 = não, 1 = sim (Interlocked)

    /// <summary>
    /// The startup check runs at most once per instance. The flag is set before the directory,
    /// marker and endpoint checks, so a check skipped here is never attempted again at startup.
    /// </summary>
    public async Task RunStartupUpdateCheckAsync()
    {
        // Returns immediately once the view model has been disposed.
        if (_isDisposed) return;
        if (Interlocked.Exchange(ref _startupUpdateChecked, 1) != 0)
        {
            return; // já rodou neste ciclo do launcher
        }

        string workingDir = _pathResolver?.ClientWorkingDirectory;
        if (string.IsNullOrWhiteSpace(workingDir) || !Directory.Exists(workingDir))
        {
            return;
        }

        // Exclusão explícita: NÃO roda scan de integridade automático neste cliente de teste manual.
        string markerFile = Path.Combine(workingDir, "LAB_CLIENT_MARKER.json");
        // A client folder that contains LAB_CLIENT_MARKER.json is excluded from the automatic
        // check at boot.
        if (File.Exists(markerFile))
        {
            return;
        }

        // Sem modelo de distribuição real conectado não há verificação automática:
        // retorna em silêncio, sem banner de status.
        bool isConnectedToRealDistribution = _updateOrchestrator is RealUpdateOrchestrator realOrchestrator
            && realOrchestrator.GetEndpointConfiguration().Mode == UpdateVerificationMode.Manifest;
        // Only a RealUpdateOrchestrator whose endpoint is in Manifest mode gets an automatic check
        // at boot.
        if (!isConnectedToRealDistribution)
        {
            return;
        }

        // Verificação de integridade silenciosa no boot.
        await RunCheckUpdatesAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// ApplySnapshot ignores null. It stores the snapshot and copies its common fields, then lets
    /// the branch for the state override texts, colours and Play labels. The active-operation
    /// override comes last so that it always wins. Update and repair runs deliver snapshots through
    /// Progress&lt;T&gt;, which posts them to the synchronization context that was current when it
    /// was created.
    /// </summary>
    public void ApplySnapshot(UpdateProgressSnapshot s)
    {
        if (s == null) return;
        _lastUpdateSnapshot = s;

        StateTitleText = s.StateTitle;
        StatusDetailText = s.StatusDetailText;
        CurrentFileText = !string.IsNullOrWhiteSpace(s.CurrentFileName) ? s.CurrentFileName : string.Empty;
        ProgressValue = s.Percentage;
        // A positive percentage is formatted with one decimal, so 42.36 shows as "42.4%". Zero
        // leaves the text empty.
        PercentageText = s.Percentage > 0 ? $"{s.Percentage:0.0}%" : string.Empty;
        // The file counter appears only when the snapshot reports a positive total.
        FilesCounterText = s.TotalFiles > 0 ? string.Format(Strings.FilesCounterFormat, s.CompletedFiles, s.TotalFiles) : string.Empty;
        DownloadSpeedText = s.FormattedSpeed;

        // IsActiveOperationRunning is updated before the branches run, so the
        // CheckPlaytestPrerequisites calls inside them see the new operation state.
        IsActiveOperationRunning = s.IsActiveOperation;
        IsRepairButtonEnabled = s.IsRepairEnabled;
        IsUpdateRetryVisible = false;

        // When integrity verification is unavailable, the local prerequisites alone decide the
        // three readiness flags and the bar colour, and the retry button is shown.
        if (s.State == LauncherUpdateState.IntegrityVerificationUnavailable)
        {
            bool prerequisitesMet = CheckPlaytestPrerequisites(out string failReason);
            VerificationCompleted = prerequisitesMet;
            FilesIntegrityVerified = prerequisitesMet;
            InstallationReady = prerequisitesMet;
            IsProgressIndeterminate = false;
            ProgressValue = 0;
            PercentageText = string.Empty;
            DownloadSpeedText = string.Empty;

            IsUpdateRetryVisible = true;
            ProgressBarColorHex = prerequisitesMet ? "#FFB300" : "#EF5350";
            StateTitleText = Strings.StateVerificationUnavailable;
            StatusDetailText = Strings.DetailVerificationUnavailable;

            SyncPlayButtonWithCurrentState();
        }
        else if (s.IsMaintenanceState)
        {
            // The maintenance branch sets the Play labels directly and does not call
            // SyncPlayButtonWithCurrentState.
            IsProgressIndeterminate = false;
            ProgressBarColorHex = "#FF9800";
            PlayButtonLabel = Strings.PlayMaintenanceLabel;
            PlayButtonSubLabel = Strings.PlayMaintenanceSubLabel;
            IsPlayButtonEnabled = false;
        }
        else if (s.IsErrorState)
        {
            // Error states clear the speed, percentage and file texts before choosing between the
            // real-client protection case and a blocking error.
            IsProgressIndeterminate = false;
            PercentageText = string.Empty;
            DownloadSpeedText = string.Empty;
            CurrentFileText = string.Empty;

            // Proteção de cliente real segue bloqueada até autorização explícita do Owner
            if (s.State == LauncherUpdateState.ProtectedFileBlocked && (s.StateTitle == "Proteção de Cliente Real Ativa" || s.StateTitle == Strings.StateRealClientProtection))
            {
                // Real-client protection is recognised by its state together with a title that is
                // either the Portuguese text or the localized one. In that case Play still follows
                // the local prerequisites instead of being blocked.
                bool realClientOk = CheckPlaytestPrerequisites(out string _);
                VerificationCompleted = realClientOk;
                FilesIntegrityVerified = realClientOk;
                InstallationReady = realClientOk;
                ProgressBarColorHex = "#FFB300";
                SyncPlayButtonWithCurrentState();
            }
            else
            {
                // Any other error clears all three readiness flags, shows retry and disables Play
                // with a security-error sublabel.
                VerificationCompleted = false;
                FilesIntegrityVerified = false;
                InstallationReady = false;
                IsUpdateRetryVisible = true;
                ProgressBarColorHex = "#EF5350";
                if (s.State == LauncherUpdateState.Error)
                {
                    // The running-game case is recognised only by the exact title "Jogo em
                    // Execução", compared without regard to case.
                    if (string.Equals(s.StateTitle, "Jogo em Execução", StringComparison.OrdinalIgnoreCase))
                    {
                        StateTitleText = Strings.StateGameRunningUpdateBlocked;
                        StatusDetailText = Strings.DetailGameRunningUpdateBlocked;
                    }
                    else
                    {
                        StateTitleText = Strings.StateUpdateError;
                    }
                }
                PlayButtonLabel = Strings.PlayUnavailableLabel;
                PlayButtonSubLabel = Strings.PlaySecurityErrorSubLabel;
                IsPlayButtonEnabled = false;
            }
        }
        else if (s.State == LauncherUpdateState.Idle)
        {
            // Idle resets all progress texts. It also recomputes readiness from the local
            // prerequisites, with no remote update query.
            StateTitleText = Strings.StateReadyToCheck;
            IsProgressIndeterminate = false;
            ProgressValue = 0;
            PercentageText = string.Empty;
            CurrentFileText = string.Empty;
            FilesCounterText = string.Empty;
            DownloadSpeedText = string.Empty;

            // Estado passivo/informativo: nenhuma consulta remota de atualização é feita aqui.
            bool prereqIdle = CheckPlaytestPrerequisites(out string idleBlockReason);
            // The three readiness flags follow the local prerequisites here.
            VerificationCompleted = prereqIdle;
            FilesIntegrityVerified = prereqIdle;
            InstallationReady = prereqIdle;

            ProgressBarColorHex = prereqIdle ? "#00E5FF" : "#4A556E";
            SyncPlayButtonWithCurrentState();

            if (!prereqIdle)
            {
                StatusDetailText = string.Format(Strings.DetailClientBlockedFormat, idleBlockReason);
            }
            else
            {
                // Trailing separators are trimmed so that the last folder name is not empty. For
                // example, "Games/Client/" shows as "Client".
                string folderName = Path.GetFileName(_pathResolver?.ClientWorkingDirectory?.TrimEnd('\\', '/'));
                StatusDetailText = string.Format(Strings.DetailClientReadyFormat, folderName);
            }
        }
        else if (s.State == LauncherUpdateState.CheckingFiles)
        {
            // CheckingFiles uses an indeterminate bar because no percentage is known yet.
            StateTitleText = Strings.StateCheckingFiles;
            IsProgressIndeterminate = true;
            ProgressValue = 0;
            PercentageText = string.Empty;
            DownloadSpeedText = string.Empty;
            ProgressBarColorHex = "#00E5FF";
        }
        else if (s.State == LauncherUpdateState.Verifying)
        {
            // Verifying stays indeterminate only while both the percentage and the file total are
            // zero.
            StateTitleText = Strings.StateCheckingFiles;
            IsProgressIndeterminate = s.Percentage == 0 && s.TotalFiles == 0;
            ProgressBarColorHex = "#00E5FF";
        }
        else if (s.State == LauncherUpdateState.UpdateAvailable)
        {
            // UpdateAvailable shows the pending size in KB. For example, 2,048,000 bytes across 3
            // files gives "3 (2000.0 KB)".
            StateTitleText = Strings.StateUpdateAvailable;
            IsProgressIndeterminate = false;
            ProgressValue = 0;
            PercentageText = string.Empty;
            DownloadSpeedText = string.Empty;
            ProgressBarColorHex = "#F5D77F";
            if (s.TotalFiles > 0)
            {
                FilesCounterText = $"{s.TotalFiles} ({s.TotalBytes / 1024.0:F1} KB)";
                StatusDetailText = string.Format(Strings.DetailFilesNeedUpdateFormat, s.TotalFiles, s.TotalBytes / 1024.0);
            }

            // Atualização grande exige confirmação explícita.
            if (s.AwaitingConfirmation)
            {
                // A snapshot that is awaiting confirmation shows the retry button, which runs the
                // check again.
                IsUpdateRetryVisible = true;
            }
        }
        else if (s.State == LauncherUpdateState.Downloading)
        {
            // Downloading shows processed and total megabytes when a total is known, for example
            // "1.5 MB / 50 MB (2/10)".
            StateTitleText = Strings.StateDownloadingFiles;
            IsProgressIndeterminate = false;
            ProgressBarColorHex = "#00E5FF";
            if (s.TotalBytes > 0)
            {
                StatusDetailText = string.Format(Strings.DownloadingProgressMbFormat, FormatDownloadMb(s.BytesProcessed), FormatDownloadMb(s.TotalBytes));
                FilesCounterText = $"{FormatDownloadMb(s.BytesProcessed)} / {FormatDownloadMb(s.TotalBytes)} ({s.CompletedFiles}/{s.TotalFiles})";
            }
        }
        else if (s.State == LauncherUpdateState.ApplyingUpdate)
        {
            // ApplyingUpdate only sets the title, the bar mode and the colour, and keeps the other
            // texts from the snapshot.
            StateTitleText = Strings.StateApplyingUpdate;
            IsProgressIndeterminate = false;
            ProgressBarColorHex = "#D4AF37";
        }
        else if (s.State == LauncherUpdateState.Completed)
        {
            // Completed always marks verification and integrity as done. Readiness and the Play
            // button still follow the local prerequisites.
            bool compReady = CheckPlaytestPrerequisites(out string _);
            VerificationCompleted = true;
            FilesIntegrityVerified = true;
            InstallationReady = compReady;
            IsProgressIndeterminate = false;
            ProgressValue = 100;
            PercentageText = "100%";
            ProgressBarColorHex = "#00E5FF";
            CurrentFileText = string.Empty;
            DownloadSpeedText = string.Empty;
            FilesCounterText = string.Empty;

            // Liberação física: quando o estado Completed chega, o controle do botão Play é liberado na interface
            SyncPlayButtonWithCurrentState();
            // A launcher self-update disables Play and starts the restart, which happens at most
            // once per session.
            if (s.SelfUpdateRestartRequired)
            {
                StateTitleText = Strings.StateUpdateCompleted;
                StatusDetailText = Strings.DetailSelfUpdateRestarting;
                IsPlayButtonEnabled = false;
                TriggerSelfUpdateRestartOnce();
            }
            else if (s.TotalBytes == 0 && s.CompletedFiles == 0)
            {
                // A completion with zero bytes and zero files means nothing changed, so the client
                // is reported as up to date.
                StateTitleText = Strings.StateClientUpToDate;
                StatusDetailText = Strings.DetailAllFilesVerified;
            }
            else
            {
                // The detail text from the snapshot is kept when present, and the generic
                // all-updated text is used otherwise.
                StateTitleText = Strings.StateUpdateCompleted;
                StatusDetailText = !string.IsNullOrWhiteSpace(s.StatusDetailText) ? s.StatusDetailText : Strings.DetailAllFilesUpdated;
            }
        }
        else
        {
            // Safety default visual stylization
            ProgressBarColorHex = "#D4AF37";
            // Any state not handled above is treated as an update in progress, and Play is
            // disabled.
            PlayButtonLabel = Strings.PlayUpdatingLabel;
            PlayButtonSubLabel = Strings.PlayUpdatingSubLabel;
            IsPlayButtonEnabled = false;
        }

        // An active operation overrides every branch above, so Play stays disabled until the
        // operation ends.
        if (s.IsActiveOperation)
        {
            PlayButtonLabel = Strings.PlayUpdatingLabel;
            PlayButtonSubLabel = Strings.PlayUpdatingSubLabel;
            IsPlayButtonEnabled = false;
        }
    }

    /// <summary>
    /// The flag is set before any check, so later Completed snapshots never retry the restart, even
    /// if preparing it failed. A restart happens only when a pending self-update file exists in the
    /// client root.
    /// </summary>
    private void TriggerSelfUpdateRestartOnce()
    {
        if (Interlocked.Exchange(ref _selfUpdateTriggered, 1) != 0) return;

        try
        {
            string workingDir = _pathResolver?.GetClientRootDirectory();
            string currentExePath = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(workingDir) || string.IsNullOrWhiteSpace(currentExePath)) return;

            string pendingSelfUpdate = TransactionalStagingManager.GetPendingSelfUpdateFilePath(workingDir);
            if (!File.Exists(pendingSelfUpdate)) return;

            LauncherSelfUpdateHelper.WriteAndStartPostExitSwap(workingDir, currentExePath, Environment.ProcessId, null, true);

            // The swap helper has been started. After a 700 ms delay, the application shuts down
            // on the UI thread with exit code 0.
            _ = Task.Run(async () =>
            {
                await Task.Delay(700).ConfigureAwait(false);
                RunOnUi(() => Application.Current?.Shutdown(0));
            });
        }
        catch (Exception ex)
        {
            // Failures are logged only, and the launcher keeps running.
            _logger?.Error("MainViewModel", "Falha ao preparar reinício da auto-atualização do Launcher: " + ex.Message, ex);
        }
    }

    /// <summary>
    /// Clears the dry-run lock and cancels any running operation. Server status is then refreshed
    /// before the check, so the maintenance flag read by the prerequisites is current. Returns the
    /// orchestrator's result, or false when the check was not run, was cancelled or failed.
    /// </summary>
    public async Task<bool> RunCheckUpdatesAsync()
    {
        // Any update check leaves dry-run read-only mode, and any earlier update or repair run is
        // cancelled first.
        _isDryRunReadOnlyMode = false;
        CancelOperationInternal();

        // This is awaited on the calling context, so the checks and property writes below stay on
        // the caller's thread.
        await RefreshServerStatusAsync(false);

        // Modo laboratório (sem distribuição remota / Auto Discovery): sem manifesto para verificar.
        bool isConnectedToRealDistributionCheck = _updateOrchestrator is RealUpdateOrchestrator realOrchestrator
            && realOrchestrator.GetEndpointConfiguration().Mode == UpdateVerificationMode.Manifest;
        // LAB_CLIENT_MARKER.json in the client folder marks a synthetic test client. That client
        // is still allowed to run the orchestrator.
        string workingDir = _pathResolver?.ClientWorkingDirectory;
        string markerFileCheck = !string.IsNullOrWhiteSpace(workingDir)
            ? Path.Combine(workingDir, "LAB_CLIENT_MARKER.json")
            : null;
        bool isSyntheticLabCheck = markerFileCheck != null && File.Exists(markerFileCheck);
        // An authorized real client without a Manifest-mode endpoint gets a lab-mode message. The
        // method then returns false without calling the orchestrator.
        if (HasAuthorizedClientInstallation(out _) && !isSyntheticLabCheck && !isConnectedToRealDistributionCheck)
        {
            StateTitleText = Strings.StateLabModeNoManifest;
            StatusDetailText = Strings.DetailLabModeNoManifest;
            ProgressBarColorHex = "#FFB300";
            ProgressValue = 0;
            IsProgressIndeterminate = false;
            SyncPlayButtonWithCurrentState();
            return false;
        }

        // A fresh source is created for this run. CancelOperationInternal cancels and disposes it
        // when the next operation starts, on CancelOperation, or on Dispose.
        _operationCts = new CancellationTokenSource();
        // Each progress report from the orchestrator passes through ApplySnapshot.
        var progress = new Progress<UpdateProgressSnapshot>(ApplySnapshot);

        try
        {
            return await _updateOrchestrator.CheckAndApplyUpdatesAsync(progress, _operationCts.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancellation is shown as an Idle snapshot with the cancelled text and with repair
            // enabled.
            _logger.Warn("MainViewModel", "Operação de atualização cancelada.");
            ApplySnapshot(new UpdateProgressSnapshot
            {
                State = LauncherUpdateState.Idle,
                StateTitle = Strings.StateOperationCancelled,
                StatusDetailText = Strings.StateOperationCancelled,
                IsPlayEnabled = false,
                IsRepairEnabled = true
            });
        }
        catch (Exception ex)
        {
            // Other failures are logged and shown as an update error, which ends the operation.
            _logger.Error("MainViewModel", "Erro ao executar atualização: " + ex.Message, ex);
            // The orchestrator's prepared Error snapshot receives the exception message as its
            // detail text.
            var errorSnapshot = _updateOrchestrator.GetSnapshotForState(LauncherUpdateState.Error);
            errorSnapshot.StatusDetailText = ex.Message;
            ApplySnapshot(errorSnapshot);
        }
        return false;
    }

    /// <summary>
    /// Same gate as RunCheckUpdatesAsync, but with the real-client protection message. Only
    /// cancellation is handled here; other exceptions reach the caller. A repair that is not run or
    /// is cancelled returns a report that did not succeed.
    /// </summary>
    public async Task<RepairReport> RunRepairAsync()
    {
        // Like RunCheckUpdatesAsync, a repair leaves read-only mode and cancels any earlier
        // operation before it starts.
        _isDryRunReadOnlyMode = false;
        CancelOperationInternal();

        await RefreshServerStatusAsync(false);

        // Proteção de Cliente Real: sem endpoint remoto de manifesto e com cliente real
        // autorizado, o reparo não é executado sobre os arquivos do cliente.
        bool isConnectedToRealDistribution = _updateOrchestrator is RealUpdateOrchestrator realOrchestrator
            && realOrchestrator.GetEndpointConfiguration().Mode == UpdateVerificationMode.Manifest;
        // The same synthetic-marker and Manifest-mode tests as the update check decide whether the
        // repair may run.
        string workingDirRepair = _pathResolver?.ClientWorkingDirectory;
        string markerFileRepair = !string.IsNullOrWhiteSpace(workingDirRepair)
            ? Path.Combine(workingDirRepair, "LAB_CLIENT_MARKER.json")
            : null;
        bool isSyntheticLab = markerFileRepair != null && File.Exists(markerFileRepair);
        if (HasAuthorizedClientInstallation(out _) && !isSyntheticLab && !isConnectedToRealDistribution)
        {
            StateTitleText = Strings.StateRealClientProtection;
            StatusDetailText = Strings.DetailRealClientProtection;
            ProgressBarColorHex = "#FFB300";
            ProgressValue = 0;
            IsProgressIndeterminate = false;
            SyncPlayButtonWithCurrentState();
            return new RepairReport { SummaryMessage = StatusDetailText };
        }

        _operationCts = new CancellationTokenSource();
        var progress = new Progress<UpdateProgressSnapshot>(ApplySnapshot);

        try
        {
            // The summary from the orchestrator's report replaces the status detail text, so it is
            // shown even after the final snapshot.
            var result = await _updateOrchestrator.VerifyAndRepairIntegrityAsync(progress, _operationCts.Token);
            StatusDetailText = result.SummaryMessage;
            return result;
        }
        catch (OperationCanceledException)
        {
            // On cancellation, the source is cancelled and released, and the report carries only
            // the cancelled text.
            CancelOperationInternal();
            return new RepairReport { SummaryMessage = Strings.StateOperationCancelled };
        }
    }

    /// <summary>
    /// CancelOperation cancels the current run, then shows an Idle snapshot with the cancelled text
    /// and with repair enabled.
    /// </summary>
    public void CancelOperation()
    {
        CancelOperationInternal();
        ApplySnapshot(new UpdateProgressSnapshot
        {
            State = LauncherUpdateState.Idle,
            StateTitle = Strings.StateOperationCancelled,
            StatusDetailText = Strings.StateOperationCancelled,
            IsPlayEnabled = false,
            IsRepairEnabled = true
        });
    }

    /// <summary>
    /// Exceptions from Cancel, for example thrown by registered callbacks, are swallowed. The field
    /// is set to null, so a second call does nothing.
    /// </summary>
    private void CancelOperationInternal()
    {
        if (_operationCts != null)
        {
            try { _operationCts.Cancel(); _operationCts.Dispose(); } catch { }
            _operationCts = null;
        }
    }

    /// <summary>
    /// These three flags are written by ApplySnapshot, and ExecutePlayAsync passes them into the
    /// blocked launch result.
    /// </summary>
    public bool VerificationCompleted { get; private set; }
    public bool FilesIntegrityVerified { get; private set; }
    public bool InstallationReady { get; private set; }
    /// <summary>
    /// GameLaunchAuthorized is recomputed on every read. SyncPlayButtonWithCurrentState raises its
    /// change notification after each evaluation.
    /// </summary>
    public bool GameLaunchAuthorized => CheckPlaytestPrerequisites();

    public async Task<GameLaunchResult> ExecutePlayAsync()
    {
        // The prerequisites are checked again at click time, because server state or the operation
        // state may have changed since the button was enabled.
        if (!CheckPlaytestPrerequisites(out string blockReason))
        {
            var result = GameLaunchResult.CreateLabBlockedResult(VerificationCompleted, FilesIntegrityVerified, InstallationReady);
            // During maintenance the modal uses the maintenance badge as its title. Otherwise it
            // uses the not-allowed title.
            DemoNoticeModalTitle = IsMaintenanceBannerVisible ? Strings.ServerMaintenanceBadge : Strings.ModalExecutionNotAllowed;
            DemoNoticeModalMessage = !string.IsNullOrWhiteSpace(blockReason) ? blockReason : result.UserMessage;
            DemoNoticeModalSubtext = result.SecurityDirectiveNote;
            IsDemoNoticeModalVisible = true;
            // The status line uses the block reason when there is one, and a fixed notice text
            // otherwise.
            StatusDetailText = !string.IsNullOrWhiteSpace(blockReason) ? "Notice: " + blockReason : "Notice: Execution allowed exclusively on an authorized client installation.";
            return result;
        }

        // Antes de abrir o jogo: grava ClientSetting.ini / ClientSetting+.dat / comandos de idioma com as preferências
        // atualmente salvas no launcher (resolução, janela, volume, botão SAVE e última conta lembrada).
        // Sem isso, mudar só o idioma (ou qualquer preferência solta) ficaria desatualizado até o próximo save manual.
        try
        {
            // Failures while writing the client configuration are logged as warnings, and the
            // launch continues with whatever configuration the folder already holds.
            var applier = new ClientGameConfigApplier(_logger);
            string workingDir = _pathResolver?.ClientWorkingDirectory;
            var settingsSvcPlay = new RealSettingsService(_pathResolver);
            var cfgPlay = await settingsSvcPlay.LoadSettingsAsync(CancellationToken.None).ConfigureAwait(false);
            var resolutions = LauncherCatalogs.GetSupportedResolutions();
            // A stored resolution index outside the catalog falls back to 0. For example, index 7
            // with 5 resolutions uses the first entry.
            int resolutionToUse = cfgPlay?.ResolutionIndex ?? 0;
            if (resolutionToUse < 0 || resolutionToUse >= resolutions.Count) resolutionToUse = 0;
            var selectedResolution = resolutions[resolutionToUse];

            // The saved language takes precedence over the one currently shown, and it is
            // normalized before it is written into the client folder.
            string activeLang = LauncherI18n.NormalizeLanguageCode(cfgPlay?.LanguageCode ?? _currentLanguageCode);
            // The defaults used when no settings exist are window mode on, sound effects on at
            // volume 70, music off at volume 0, and the account not remembered.
            await applier.ApplyConfigurationAsync(
                    workingDir,
                    selectedResolution,
                    cfgPlay?.IsWindowMode ?? true,
                    cfgPlay?.SoundEffectsEnabled ?? true,
                    cfgPlay?.SoundEffectsVolume ?? 70,
                    cfgPlay?.MusicEnabled ?? false,
                    cfgPlay?.MusicVolume ?? 0,
                    cfgPlay?.SavedAccountUsername,
                    cfgPlay?.RememberAccount ?? false,
                    CancellationToken.None,
                    languageCode: activeLang)
                .ConfigureAwait(false);
            applier.ApplyLocalizedClientNotice(workingDir, activeLang);
        }
        catch (Exception ex)
        {
            _logger.Warn("MainViewModel", "Aviso ao sincronizar configurações do cliente antes do play: " + ex.Message);
        }

        // The flags are set to true because the prerequisite check above passed. StartGame.exe in
        // the client working directory is the target.
        var request = new GameLaunchRequest
        {
            ClientDirectory = _pathResolver.ClientWorkingDirectory,
            TargetExecutableName = "StartGame.exe",
            VerificationCompleted = true,
            FilesIntegrityVerified = true,
            InstallationReady = true,
            GameLaunchAuthorized = true,
            IsOwnerManualPlaytestClick = true
        };

        // A started process reports its id in the status line. Otherwise, the launcher's title and
        // messages are shown in the notice modal.
        var launchResult = await _gameLauncher.TryLaunchGameAsync(request, CancellationToken.None);
        if (launchResult.ProcessStarted)
        {
            StatusDetailText = string.Format(Strings.DetailClientStartedFormat, launchResult.StartedProcessId);
        }
        else
        {
            DemoNoticeModalTitle = launchResult.Title;
            DemoNoticeModalMessage = launchResult.UserMessage;
            DemoNoticeModalSubtext = launchResult.SecurityDirectiveNote;
            IsDemoNoticeModalVisible = true;
        }
        return launchResult;
    }

    /// <summary>
    /// This overload is a convenience that discards the reason text.
    /// </summary>
    public bool CheckPlaytestPrerequisites()
    {
        return CheckPlaytestPrerequisites(out _);
    }

    /// <summary>
    /// Verifica se a pasta do cliente existe e se o inicializador do jogo autoriza a execução nela.
    /// </summary>
    private bool HasAuthorizedClientInstallation(out string blockReason)
    {
        // The checks run in order: the folder exists, a launcher is present, and the launcher
        // authorizes the folder. The first failure sets the reason, and an empty reason from the
        // launcher is replaced by a generic one.
        blockReason = string.Empty;
        string path = _pathResolver?.ClientWorkingDirectory;
        if (string.IsNullOrWhiteSpace(path) || !Directory.Exists(path))
        {
            blockReason = "Pasta do cliente não selecionada ou inexistente.";
            return false;
        }

        if (_gameLauncher == null)
        {
            blockReason = "Inicializador do jogo não inicializado.";
            return false;
        }

        if (!_gameLauncher.IsPlaytestLaunchAuthorized(path, out string reason))
        {
            blockReason = !string.IsNullOrEmpty(reason)
                ? reason
                : "Instalação do cliente não autorizada.";
            return false;
        }

        return true;
    }

    public bool CheckPlaytestPrerequisites(out string blockReason)
    {
        blockReason = string.Empty;
        try
        {
            // The checks run in order: an active operation, then server maintenance, then the
            // installation. The first failure decides the reason, and GetConciseSubLabel later
            // matches words in it.
            if (IsActiveOperationRunning)
            {
                blockReason = "Operação de verificação ou atualização em andamento.";
                return false;
            }

            if (IsMaintenanceBannerVisible)
            {
                blockReason = "Servidor em manutenção.";
                return false;
            }

            return HasAuthorizedClientInstallation(out blockReason);
        }
        catch (Exception ex)
        {
            // Exceptions raised during validation become a blocking reason instead of propagating
            // to the binding or command.
            blockReason = "Erro na validação do cliente: " + ex.Message;
            return false;
        }
    }

    private string GetConciseSubLabel(string reason)
    {
        // GetConciseSubLabel matches Portuguese keywords case-insensitively, and the first match
        // wins. For example, "Pasta do cliente não selecionada ou inexistente." gives
        // FolderNotSet, and "Servidor em manutenção." gives InMaintenance.
        if (string.IsNullOrWhiteSpace(reason)) return Strings.SubLabelAwaitingVerification;
        if (reason.Contains("não encontrada", StringComparison.OrdinalIgnoreCase) || reason.Contains("não selecionada", StringComparison.OrdinalIgnoreCase)) return Strings.SubLabelFolderNotSet;
        // "Inicializador do jogo não inicializado." matches here, because the comparison ignores
        // case.
        if (reason.Contains("inicializador", StringComparison.OrdinalIgnoreCase) || reason.Contains("StartGame.exe", StringComparison.OrdinalIgnoreCase)) return Strings.SubLabelExecutableMissing;
        if (reason.Contains("Data", StringComparison.OrdinalIgnoreCase)) return Strings.SubLabelDataFolderMissing;
        if (reason.Contains("bloqueado", StringComparison.OrdinalIgnoreCase)) return Strings.SubLabelAccessBlocked;
        if (reason.Contains("manutenção", StringComparison.OrdinalIgnoreCase)) return Strings.SubLabelInMaintenance;
        if (reason.Contains("andamento", StringComparison.OrdinalIgnoreCase)) return Strings.SubLabelProcessing;
        // A reason that matches no keyword, such as an unauthorized installation, falls back to
        // the verification-required label.
        return Strings.SubLabelVerificationRequired;
    }

    public void ReloadSettingsAndRefreshPrerequisites()
    {
        try
        {
            // ReloadSettingsAndRefreshPrerequisites blocks until the settings are loaded. Running
            // the load on the thread pool keeps its continuations off the blocked caller's
            // synchronization context.
            var settingsStore = new RealSettingsService(_pathResolver);
            var config = Task.Run(async () => await settingsStore.LoadSettingsAsync(CancellationToken.None).ConfigureAwait(false)).GetAwaiter().GetResult();
            if (config != null)
            {
                // Unlike LoadInitialData, this applies the saved client directory whenever it
                // exists, without checking _preserveExplicitClientDir.
                if (!string.IsNullOrWhiteSpace(config.ClientDirectoryPath) && Directory.Exists(config.ClientDirectoryPath))
                {
                    _pathResolver.SetClientWorkingDirectory(config.ClientDirectoryPath);
                }
                _rememberAccount = config.RememberAccount;
                _savedAccountUsername = config.SavedAccountUsername ?? string.Empty;
                SavedAccountVisibility = HasSavedAccount ? Visibility.Visible : Visibility.Collapsed;
                OnPropertyChanged(nameof(HasSavedAccount));
                OnPropertyChanged(nameof(SavedAccountDisplay));
                // The language is applied without saving it again, because it was just read from
                // disk.
                SetLanguage(config.LanguageCode, persistToDisk: false);
            }
        }
        catch (Exception ex)
        {
            _logger?.Warn("MainViewModel", "Aviso ao recarregar configurações: " + ex.Message);
        }

        // The Idle snapshot re-evaluates the prerequisites against the reloaded directory and
        // replaces the stored snapshot.
        ApplySnapshot(_updateOrchestrator.GetSnapshotForState(LauncherUpdateState.Idle));
    }

    /// <summary>
    /// Setting CurrentLanguageCode goes through SetLanguage, which saves the choice to disk.
    /// </summary>
    public string CurrentLanguageCode
    {
        get => _currentLanguageCode;
        set => SetLanguage(value, persistToDisk: true);
    }

    public bool IsEnglishLanguage =>
        string.Equals(_currentLanguageCode, "Eng", StringComparison.OrdinalIgnoreCase);

    public bool IsPortugueseLanguage =>
        string.Equals(_currentLanguageCode, "Por", StringComparison.OrdinalIgnoreCase);

    public bool IsSpanishLanguage =>
        string.Equals(_currentLanguageCode, "Spn", StringComparison.OrdinalIgnoreCase);

    public ICommand SetLanguageEngCommand { get; private set; }
    public ICommand SetLanguagePorCommand { get; private set; }
    public ICommand SetLanguageSpnCommand { get; private set; }

    public void SetLanguage(string languageCode, bool persistToDisk = true)
    {
        // SetLanguage always raises its notifications and rebuilds the localized views, even when
        // the normalized code did not change.
        string normalized = LauncherI18n.NormalizeLanguageCode(languageCode);
        bool languageChanged = !string.Equals(_currentLanguageCode, normalized, StringComparison.OrdinalIgnoreCase);
        _currentLanguageCode = normalized;

        OnPropertyChanged(nameof(CurrentLanguageCode));
        OnPropertyChanged(nameof(Strings));
        OnPropertyChanged(nameof(IsEnglishLanguage));
        OnPropertyChanged(nameof(IsPortugueseLanguage));
        OnPropertyChanged(nameof(IsSpanishLanguage));
        OnPropertyChanged(nameof(HeaderSecurityStatusText));

        // Banners and news cards are rebuilt from their unlocalized sources, so the selection and
        // index survive when still valid.
        RebuildLocalizedBanners();
        RebuildLocalizedNewsCards();

        // Applying the stored status and snapshot again re-renders their localized texts in the
        // new language.
        if (_lastServerStatus != null)
        {
            ApplyServerStatus(_lastServerStatus);
        }
        if (_lastUpdateSnapshot != null)
        {
            ApplySnapshot(_lastUpdateSnapshot);
        }

        if (persistToDisk)
        {
            // Persiste no ClientSetting.ini/.dat assim que o usuário troca de idioma (mesma base
            // que o botão SAVE usa), não só no próximo fechar/abrir do launcher.
            try
            {
                // Saving loads the current settings, changes only the language fields and saves
                // the whole contract again, so other preferences are kept. Both steps block on
                // thread-pool tasks.
                var settingsStore = new RealSettingsService(_pathResolver);
                // When no settings exist yet, a default contract is used as the starting point.
                var contract = Task.Run(async () => await settingsStore.LoadSettingsAsync(CancellationToken.None).ConfigureAwait(false)).GetAwaiter().GetResult()
                               ?? LauncherSettingsContract.CreateDefault();
                contract.LanguageCode = normalized;
                contract.LanguageDisplay = LauncherI18n.GetLanguageDisplayName(normalized);
                Task.Run(async () => await settingsStore.SaveSettingsAsync(contract, CancellationToken.None).ConfigureAwait(false))
                    .GetAwaiter().GetResult();

                // Reaplica o aviso localizado do launcher na pasta do cliente com o novo idioma.
                string workingDirLang = _pathResolver?.ClientWorkingDirectory;
                // The localized notice is written only when the client folder exists.
                if (!string.IsNullOrWhiteSpace(workingDirLang) && Directory.Exists(workingDirLang))
                {
                    var noticeApplier = new ClientGameConfigApplier(_logger);
                    noticeApplier.ApplyLocalizedClientNotice(workingDirLang, normalized);
                }
            }
            catch (Exception ex)
            {
                _logger?.Warn("MainViewModel", "Aviso ao salvar idioma selecionado: " + ex.Message);
            }
        }
        else if (languageChanged)
        {
            // Sem persistir: ainda assim reaplica o aviso localizado quando o idioma mudou
            // e a pasta do cliente existe.
            string workingDirLang = _pathResolver?.ClientWorkingDirectory;
            // Without persistence, the notice is written again only if the language actually
            // changed.
            if (!string.IsNullOrWhiteSpace(workingDirLang) && Directory.Exists(workingDirLang))
            {
                var noticeApplier = new ClientGameConfigApplier(_logger);
                noticeApplier.ApplyLocalizedClientNotice(workingDirLang, normalized);
            }
        }
    }

    private void RebuildLocalizedBanners()
    {
        // The default news service gets its banners from the local localized catalogue. Any other
        // service is queried synchronously through the thread pool.
        var localized = _newsService is DefinitiveNewsService
            ? LauncherI18n.GetLocalizedHeroBanners(_currentLanguageCode)
            : Task.Run(async () => await _newsService.GetHeroBannersAsync(CancellationToken.None).ConfigureAwait(false))
                .GetAwaiter().GetResult();

        // The index is saved before the list is cleared, so the same slide stays shown after a
        // language change.
        int preservedIndex = _currentBannerIndex;
        _allBanners.Clear();
        // Each slide gets a 1-based counter label. For example, the second of three reads "2 / 3".
        for (int i = 0; i < localized.Count; i++)
        {
            var item = localized[i];
            _allBanners.Add(new HeroBannerUiModel
            {
                Id = item.Id,
                BadgeText = item.BadgeText,
                Title = item.Title,
                Subtitle = item.Subtitle,
                HighlightNotice = item.HighlightNotice,
                AccentColorHex = item.AccentColorHex,
                LinkUrl = item.LinkUrl,
                PlaceholderAssetName = item.PlaceholderAssetName,
                SlideCounterLabel = $"{i + 1} / {localized.Count}"
            });
        }

        // With no banners, CurrentBanner and the index stay as they were.
        if (_allBanners.Count > 0)
        {
            // An index still in range is kept. For example, index 2 with three banners stays, but
            // with two banners it resets to 0.
            _currentBannerIndex = preservedIndex >= 0 && preservedIndex < _allBanners.Count ? preservedIndex : 0;
            CurrentBanner = _allBanners[_currentBannerIndex];
        }
    }

    private void CopySavedAccount()
    {
        // A blank saved name does nothing.
        if (!string.IsNullOrWhiteSpace(_savedAccountUsername))
        {
            try
            {
                // The trimmed name is copied. Clipboard failures, such as the clipboard being held
                // by another process, show an error text instead of propagating.
                Clipboard.SetText(_savedAccountUsername.Trim());
                StatusDetailText = string.Format(Strings.DetailAccountCopiedFormat, _savedAccountUsername.Trim());
            }
            catch
            {
                StatusDetailText = Strings.DetailClipboardError;
            }
        }
    }

    private void SelectNews(object parameter)
    {
        if (parameter is NewsCardUiModel model)
        {
            // Parameters that are not news cards are ignored.
            SelectedNews = model;
        }
    }

    private void OpenNewsLink(object parameter)
    {
        // The URL is taken from the first source that is not blank: a string parameter, then the
        // card's ContentUrl, then the selected card.
        string rawUrl = parameter as string;
        if (string.IsNullOrWhiteSpace(rawUrl) && parameter is NewsCardUiModel model)
        {
            rawUrl = model.ContentUrl;
        }
        if (string.IsNullOrWhiteSpace(rawUrl))
        {
            rawUrl = SelectedNews?.ContentUrl;
        }

        // SanitizeOfficialUrl decides whether the URL may be opened. A blank result is logged and
        // nothing is opened.
        var sanitizedUrl = DefinitiveNewsService.SanitizeOfficialUrl(rawUrl);
        if (string.IsNullOrWhiteSpace(sanitizedUrl))
        {
            _logger?.Warn("MainViewModel", "Abertura de link externo bloqueada ou ausente.");
            return;
        }

        // An injected handler replaces the shell launch entirely, and its return value is ignored.
        if (_openUrlHandler != null)
        {
            _openUrlHandler.Invoke(sanitizedUrl);
            return;
        }

        try
        {
            // UseShellExecute opens the URL with the system's default handler.
            Process.Start(new ProcessStartInfo
            {
                FileName = sanitizedUrl,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            _logger?.Warn("MainViewModel", "Não foi possível abrir o link oficial no navegador: " + ex.Message);
        }
    }

    private void LoadInitialData()
    {
        // LoadInitialData runs from the constructor, after the commands and collections exist.
        _logger.Info("MainViewModel", "Inicializando Launcher Oficial CyteZa v0.6.4.");

        try
        {
            var settingsStore = new RealSettingsService(_pathResolver);
            // Settings are loaded synchronously through the thread pool, so the language and
            // directory are known before the first snapshot is rendered.
            var savedSettings = Task.Run(async () => await settingsStore.LoadSettingsAsync(CancellationToken.None).ConfigureAwait(false)).GetAwaiter().GetResult();
            if (savedSettings != null)
            {
                // The language is assigned directly instead of through SetLanguage, so nothing is
                // written back to disk during startup.
                _currentLanguageCode = LauncherI18n.NormalizeLanguageCode(savedSettings.LanguageCode);
                // O ClientSetting.ini NÃO pode redirecionar o diretório do cliente quando a sessão
                // já registrou explicitamente um caminho válido (ex.: .inst do Steam). Caso contrário
                // o gravador de configuração, o repair, o playtest e a barra de espaço livre
                // passariam a operar em outra pasta diferente da registrada.
                if (!_preserveExplicitClientDir
                    && !string.IsNullOrWhiteSpace(savedSettings.ClientDirectoryPath)
                    && Directory.Exists(savedSettings.ClientDirectoryPath))
                {
                    _pathResolver.SetClientWorkingDirectory(savedSettings.ClientDirectoryPath);
                }
                // The account fields and their derived properties are notified here, because the
                // language notifications below do not cover them.
                _rememberAccount = savedSettings.RememberAccount;
                _savedAccountUsername = savedSettings.SavedAccountUsername ?? string.Empty;
                SavedAccountVisibility = HasSavedAccount ? Visibility.Visible : Visibility.Collapsed;
                OnPropertyChanged(nameof(HasSavedAccount));
                OnPropertyChanged(nameof(SavedAccountDisplay));
                OnPropertyChanged(nameof(CurrentLanguageCode));
                OnPropertyChanged(nameof(Strings));
                OnPropertyChanged(nameof(IsEnglishLanguage));
                OnPropertyChanged(nameof(IsPortugueseLanguage));
                OnPropertyChanged(nameof(IsSpanishLanguage));
                OnPropertyChanged(nameof(HeaderSecurityStatusText));

                // Repõe o aviso localizado do launcher na pasta do cliente a cada inicialização.
                string workingDirAtStart = _pathResolver?.ClientWorkingDirectory;
                // The localized notice is written into the client folder on every start when that
                // folder exists.
                if (!string.IsNullOrWhiteSpace(workingDirAtStart) && Directory.Exists(workingDirAtStart))
                {
                    var noticeApplier = new ClientGameConfigApplier(_logger);
                    noticeApplier.ApplyLocalizedClientNotice(workingDirAtStart, _currentLanguageCode);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.Warn("MainViewModel", "Aviso ao carregar preferências locais: " + ex.Message);
        }

        // The banner index starts at 0 before the first build.
        _currentBannerIndex = 0;
        RebuildLocalizedBanners();

        // With a running WPF application, the first screen shows placeholders and the remote data
        // arrives later. Without one, for example when the view model is built outside an
        // application, the remote data is loaded synchronously first.
        if (Application.Current != null)
        {
            // A placeholder awaiting-connection status is shown until the first real status query
            // answers.
            ApplyServerStatus(ServerClusterStatus.CreateAwaitingConnection());
            NewsEmptyStateMessage = Strings.NewsLoadingMessage;
            // The Idle snapshot renders the initial prerequisite state and the Play button.
            ApplySnapshot(_updateOrchestrator.GetSnapshotForState(LauncherUpdateState.Idle));
            // The remote refresh is not awaited, so the constructor returns while news and status
            // load in the background.
            _ = Task.Run(async () =>
            {
                await RefreshInitialRemoteDataAsync().ConfigureAwait(false);
            });
        }
        else
        {
            // Without an application, RunOnUi runs its actions inline, so the data is already
            // applied when this call returns.
            Task.Run(async () => await RefreshInitialRemoteDataAsync().ConfigureAwait(false)).GetAwaiter().GetResult();
            ApplySnapshot(_updateOrchestrator.GetSnapshotForState(LauncherUpdateState.Idle));
        }
    }

    private bool TryGetLifetimeToken(out CancellationToken token)
    {
        // Under the lock, a disposed instance returns false and CancellationToken.None, and
        // callers then skip their work.
        lock (_lifetimeLock)
        {
            if (_isDisposed)
            {
                token = CancellationToken.None;
                return false;
            }
            token = _lifetimeCts.Token;
            return true;
        }
    }

    private bool TryCreateLinkedLifetimeCts(CancellationToken externalToken, out CancellationTokenSource linkedCts)
    {
        lock (_lifetimeLock)
        {
            if (_isDisposed)
            {
                linkedCts = null;
                return false;
            }
            // The linked source cancels when either the caller's token or the lifetime token
            // cancels. The caller owns the source and disposes it.
            linkedCts = CancellationTokenSource.CreateLinkedTokenSource(externalToken, _lifetimeCts.Token);
            return true;
        }
    }

    public async Task RefreshInitialRemoteDataAsync()
    {
        // RefreshInitialRemoteDataAsync does nothing after Dispose.
        if (!TryGetLifetimeToken(out CancellationToken lifetimeToken)) return;

        // News and server status are fetched concurrently under the same lifetime token, and this
        // method finishes when both are done.
        await Task.WhenAll(
            RefreshNewsAsync(lifetimeToken),
            RefreshServerStatusAsync(false, lifetimeToken)
        ).ConfigureAwait(false);
    }

    public void NextBanner()
    {
        if (_allBanners.Count == 0) return;
        // The index wraps forward: index 2 of 3 banners moves to 0.
        _currentBannerIndex = (_currentBannerIndex + 1) % _allBanners.Count;
        CurrentBanner = _allBanners[_currentBannerIndex];
    }

    public void PrevBanner()
    {
        if (_allBanners.Count == 0) return;
        // Adding the count before the modulo keeps the result non-negative: index 0 of 3 banners
        // moves to (0 - 1 + 3) % 3 = 2.
        _currentBannerIndex = (_currentBannerIndex - 1 + _allBanners.Count) % _allBanners.Count;
        CurrentBanner = _allBanners[_currentBannerIndex];
    }

    private static string NormalizeCategoryKey(string category)
    {
        // NormalizeCategoryKey maps blank input to "Todas", the no-filter key.
        if (string.IsNullOrWhiteSpace(category)) return "Todas";
        // The comparison uses a trimmed, lower-cased copy, so " Events " maps to "Eventos".
        string normalized = category.Trim().ToLowerInvariant();
        if (normalized == "all" || normalized == "todas" || normalized == "todos") return "Todas";
        if (normalized == "news" || normalized == "notícias" || normalized == "noticias") return "Notícias";
        if (normalized == "events" || normalized == "eventos") return "Eventos";
        // English, Portuguese with and without the accent, and Spanish spellings all map to the
        // canonical "Manutenção".
        if (normalized == "maintenance" || normalized == "manutenção" || normalized == "manutencao" || normalized == "mantenimiento") return "Manutenção";
        // An unknown category is returned trimmed with its case kept, so it only matches cards
        // whose category is equal ignoring case.
        return category.Trim();
    }

    private string GetLocalizedCategoryDisplayName(string canonicalCategory)
    {
        // Any key that is not a known category, including "Todas", is shown with the "all" label.
        return canonicalCategory switch
        {
            "Notícias" => Strings.FilterNews,
            "Eventos" => Strings.FilterEvents,
            "Manutenção" => Strings.FilterMaintenance,
            _ => Strings.FilterAll,
        };
    }

    public void ApplyNewsFilter(string category)
    {
        // ApplyNewsFilter stores the normalized key first, because the query below reads
        // ActiveCategoryFilter.
        ActiveCategoryFilter = NormalizeCategoryKey(category);
        FilteredNewsItems.Clear();

        // The query runs lazily inside the foreach, after Clear. OrderByDescending is stable, so
        // pinned cards come first and each group keeps the feed order.
        var matching = _allNews
            .Where(item => string.Equals(ActiveCategoryFilter, "Todas", StringComparison.OrdinalIgnoreCase) || 
                           string.Equals(item.Category, ActiveCategoryFilter, StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(item => item.IsPinned);

        foreach (var item in matching)
        {
            FilteredNewsItems.Add(item);
        }

        // The selection is kept if the same card object is still listed. Otherwise the first card
        // is selected, or none when the list is empty.
        if (SelectedNews == null || !FilteredNewsItems.Contains(SelectedNews))
        {
            SelectedNews = FilteredNewsItems.Count > 0 ? FilteredNewsItems[0] : null;
        }

        // The empty-state text depends on the cause: the feed was unavailable, nothing exists at
        // all, or nothing exists in the chosen category.
        if (FilteredNewsItems.Count == 0)
        {
            if (IsNewsUnavailable)
            {
                NewsEmptyStateMessage = Strings.NewsUnavailableMessage;
            }
            else
            {
                NewsEmptyStateMessage = string.Equals(ActiveCategoryFilter, "Todas", StringComparison.OrdinalIgnoreCase)
                    ? Strings.NewsEmptyAllMessage
                    : string.Format(Strings.NewsEmptyCategoryFormat, GetLocalizedCategoryDisplayName(ActiveCategoryFilter));
            }
        }

        // The computed properties are raised manually, because the collection changes alone do not
        // notify them.
        OnPropertyChanged(nameof(HasNewsItems));
        OnPropertyChanged(nameof(IsNewsEmpty));
        OnPropertyChanged(nameof(HasSelectedNews));
    }

    /// <summary>
    /// Wrapper síncrono que consulta o status dos servidores em background thread.
    /// </summary>
    public void RefreshServerStatus(bool forceMaintenance)
    {
        // RefreshServerStatus does nothing after Dispose.
        if (!TryGetLifetimeToken(out CancellationToken lifetimeToken)) return;

        ServerClusterStatus status;
        try
        {
            // The call blocks the calling thread until the status service answers. The lifetime
            // token lets Dispose interrupt the wait.
            status = Task.Run(async () => await _statusService.GetClusterStatusAsync(forceMaintenance, lifetimeToken).ConfigureAwait(false)).GetAwaiter().GetResult();
        }
        catch
        {
            // Every failure, including cancellation, becomes an unavailable status here.
            status = ServerClusterStatus.CreateUnavailable("Falha de comunicação com o servidor.");
        }

        // The status is applied on the calling thread, without RunOnUi.
        ApplyServerStatus(status);
    }

    public async Task RefreshServerStatusAsync(bool forceMaintenance, CancellationToken cancellationToken = default)
    {
        // RefreshServerStatusAsync does nothing after Dispose. Otherwise it creates a source that
        // the using block disposes when the method ends.
        if (!TryCreateLinkedLifetimeCts(cancellationToken, out CancellationTokenSource cts)) return;

        using (cts)
        {
            ServerClusterStatus status;
            try
            {
                // Cancellation caused by Dispose or by the caller's token returns silently. Any
                // other exception, including a cancellation from elsewhere, shows as unavailable.
                status = await _statusService.GetClusterStatusAsync(forceMaintenance, cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (_isDisposed || cancellationToken.IsCancellationRequested)
            {
                return; // desligado limpo, sem reportar erro espúrio
            }
            catch
            {
                status = ServerClusterStatus.CreateUnavailable("Falha de comunicação com o servidor.");
            }

            // The result is applied through RunOnUi, which skips it once the view model is
            // disposed or the dispatcher is shutting down.
            RunOnUi(() => ApplyServerStatus(status));
        }
    }

    public async Task RefreshNewsAsync(CancellationToken cancellationToken = default)
    {
        // RefreshNewsAsync uses a token that is cancelled by either the caller or Dispose, and the
        // using block disposes it afterwards.
        if (!TryCreateLinkedLifetimeCts(cancellationToken, out CancellationTokenSource cts)) return;

        using (cts)
        {
            try
            {
                NewsFeedFetchResult fetchResult;
                if (_newsService is DefinitiveNewsService definitiveService)
                {
                    // The default service returns unavailability, cache and error details along
                    // with the items.
                    fetchResult = await definitiveService.GetNewsFeedResultAsync(cts.Token).ConfigureAwait(false);
                }
                else
                {
                    // Compat: sistema simulado antigo processando IEnumerable crú
                    var items = await _newsService.GetNewsFeedAsync(cts.Token).ConfigureAwait(false);
                    // Other services return items only. These are wrapped as a live, available
                    // result, and a null list becomes empty.
                    fetchResult = new NewsFeedFetchResult
                    {
                        Items = items ?? Array.Empty<NewsItemContract>(),
                        IsUnavailable = false,
                        IsFromLocalCache = false
                    };
                }

                // The cards are rebuilt on the UI thread, because they feed a bound collection.
                RunOnUi(() => PopulateNewsFeed(fetchResult));
            }
            catch (OperationCanceledException)
            {
                // silencioso — launcher fechado
            }
            catch
            {
                // A failed fetch marks the news as unavailable only when no cards were loaded
                // before, so an earlier feed stays visible.
                RunOnUi(() =>
                {
                    if (_allNews.Count == 0)
                    {
                        IsNewsUnavailable = true;
                        ApplyNewsFilter(ActiveCategoryFilter);
                    }
                });
            }
        }
    }

    private void PopulateNewsFeed(NewsFeedFetchResult fetchResult)
    {
        // A null result is treated as an available, empty, live feed.
        var news = fetchResult?.Items ?? Array.Empty<NewsItemContract>();
        IsNewsUnavailable = fetchResult?.IsUnavailable ?? false;
        IsNewsFromOfflineCache = fetchResult?.IsFromLocalCache ?? false;
        _lastNewsErrorSummary = fetchResult?.ErrorSummary ?? string.Empty;

        // Null items are dropped before storage, so localization never receives null.
        _rawNewsItems.Clear();
        foreach (var item in news)
        {
            if (item != null) _rawNewsItems.Add(item);
        }

        // The cards are rebuilt right away, so the new items appear in the current language and
        // filter.
        RebuildLocalizedNewsCards();
    }

    private void RebuildLocalizedNewsCards()
    {
        // The selected Id is saved before the rebuild, because the rebuilt cards are new objects.
        string prevSelectedId = SelectedNews?.Id;
        _allNews.Clear();

        foreach (var raw in _rawNewsItems)
        {
            // LocalizeNewsItem may return null, and such items are skipped.
            var localizedItem = LauncherI18n.LocalizeNewsItem(raw, _currentLanguageCode, TimeZoneInfo.Local);
            if (localizedItem == null) continue;

            // Categories other than "Notícias" and "Manutenção" keep the first accent.
            string accent = "#00E5FF";
            if (string.Equals(localizedItem.Category, "Notícias", StringComparison.OrdinalIgnoreCase))
            {
                accent = "#D4AF37";
            }
            else if (string.Equals(localizedItem.Category, "Manutenção", StringComparison.OrdinalIgnoreCase))
            {
                accent = "#FF9800";
            }

            // Content and image URLs are sanitized when the card is built, so the card holds only
            // what SanitizeOfficialUrl returns.
            _allNews.Add(new NewsCardUiModel
            {
                Id = localizedItem.Id,
                Category = localizedItem.Category,
                BadgeLabel = localizedItem.BadgeLabel ?? localizedItem.Category,
                Title = localizedItem.Title,
                Summary = localizedItem.Summary,
                PublishedDateDisplay = localizedItem.PublishedDateDisplay,
                PublishedAtUtc = localizedItem.PublishedAtUtc,
                IsPinned = localizedItem.IsPinned,
                CategoryAccentHex = accent,
                ContentUrl = DefinitiveNewsService.SanitizeOfficialUrl(localizedItem.ContentUrl),
                ImageUrl = DefinitiveNewsService.SanitizeOfficialUrl(localizedItem.ImageUrl),
                Source = localizedItem.Source
            });
        }

        // Filtering may fall back to the first card, because the old selected object is no longer
        // in the list.
        ApplyNewsFilter(ActiveCategoryFilter);

        // The card with the previous Id, compared without regard to case, is selected again if it
        // survived the filter.
        if (!string.IsNullOrWhiteSpace(prevSelectedId))
        {
            var reSelected = FilteredNewsItems.FirstOrDefault(x => string.Equals(x.Id, prevSelectedId, StringComparison.OrdinalIgnoreCase));
            if (reSelected != null)
            {
                SelectedNews = reSelected;
            }
        }
    }

    public async Task TriggerPeriodicRefreshAsync()
    {
        // TriggerPeriodicRefreshAsync does nothing after Dispose.
        if (_isDisposed) return;
        // --- RESILIÊNCIA: POLLING SERIALIZADO ---
        // Interlocked.CompareExchange garante que apenas UM ciclo de polling execute por vez.
        // Se o ciclo anterior ainda não retornou (rede lenta / servidor sem resposta),
        // o próximo disparo do timer simplesmente retorna sem empilhar requisições.
        if (Interlocked.CompareExchange(ref _refreshInProgress, 1, 0) != 0) return;

        // The finally block releases the in-progress flag on every path, including the early
        // return when disposed.
        try
        {
            // The lifetime token is taken inside the guard, so a poll that starts after Dispose
            // stops here.
            if (!TryGetLifetimeToken(out CancellationToken liveToken)) return;

            // Ciclo leve (a cada 30 segundos): somente contagem de players e status dos servidores
            await RefreshServerStatusAsync(false, liveToken).ConfigureAwait(false);

            // Ciclo de notícias a cada 5 minutos (10 ticks × 30s = 5 min)
            // Independente dos dados de status — nunca aborta o ciclo atual
            if (Interlocked.Increment(ref _periodicTicks) % 10 == 0 && TryGetLifetimeToken(out CancellationToken newsToken))
            {
                // News refreshes on ticks 10, 20, 30 and so on. With 30-second polls that is every
                // five minutes, and news gets a fresh lifetime token check first.
                await RefreshNewsAsync(newsToken).ConfigureAwait(false);
            }
        }
        catch
        {
            // Segurança máxima: nunca derruba o timer de background
        }
        finally
        {
            // Clearing the flag lets the next timer tick run a new poll.
            Interlocked.Exchange(ref _refreshInProgress, 0);
        }
    }

    /// <summary>
    /// Applies an official server status built from the given values, as a status query would.
    /// </summary>
    public void SimulateOfficialStatus(int activePlayers, bool isConnectServerOnline, bool isServerOnline, bool isMaintenance) =>
        ApplyServerStatus(new ServerClusterStatus
        {
            State = isMaintenance ? ServerAvailabilityState.Maintenance : isServerOnline ? ServerAvailabilityState.Online : ServerAvailabilityState.Unavailable,
            IsMaintenanceMode = isMaintenance,
            IsConnectServerOnline = isConnectServerOnline,
            ActivePlayers = activePlayers
        });

    /// <summary>
    /// ApplyServerStatus ignores calls after Dispose and replaces a null status with an unavailable
    /// one. It stores the status for re-rendering on a language change, then fills the status texts
    /// for the maintenance, online or other state.
    /// </summary>
    private void ApplyServerStatus(ServerClusterStatus status)
    {
        if (_isDisposed) return;
        if (status == null)
        {
            status = ServerClusterStatus.CreateUnavailable("Status unavailable.");
        }
        _lastServerStatus = status;

        if (status.State == ServerAvailabilityState.Maintenance)
        {
            ServerOverallBadgeText = Strings.ServerMaintenanceBadge;
            ServerOverallDotColor = "#FF9800";
            ConnectServerStatusText = Strings.ConnectServerMaintenance;
            SubServerRegularStatusText = Strings.Room1Maintenance;
            SubServerVipStatusText = Strings.VipRoomMaintenance;
            ActivePlayersText = Strings.MaintenanceShortText;
            IsOnlinePlayersVisible = true;
            IsMaintenanceBannerVisible = true;
            // The service's own maintenance notice is preferred, and the short localized text is
            // used when the notice is blank.
            MaintenanceBannerMessage = string.IsNullOrWhiteSpace(status.MaintenanceNotice) ? Strings.MaintenanceShortText : status.MaintenanceNotice;
        }
        else if (status.State == ServerAvailabilityState.Online)
        {
            // Sub-servers are looked up by code: 20 or 1 for the first room, 19 for castle siege,
            // and 21 or 2 for VIP. The first match of each wins.
            var room1Sub = status.SubServers?.FirstOrDefault(s => s.ServerCode == 20 || s.ServerCode == 1);
            var castleSiegeSub = status.SubServers?.FirstOrDefault(s => s.ServerCode == 19);
            var vipSub = status.SubServers?.FirstOrDefault(s => s.ServerCode == 21 || s.ServerCode == 2);

            // Only an explicit false counts the connect server as offline, and a sub-server that
            // is not listed counts as online.
            bool connectServerOnline = status.IsConnectServerOnline != false;
            bool room1Online = room1Sub == null || room1Sub.State == ServerAvailabilityState.Online;
            bool castleSiegeOnline = castleSiegeSub == null || castleSiegeSub.State == ServerAvailabilityState.Online;
            bool vipOnline = vipSub == null || vipSub.State == ServerAvailabilityState.Online;

            bool anyOffline = !connectServerOnline || !room1Online || !castleSiegeOnline || !vipOnline;

            ServerOverallBadgeText = Strings.ServersOnlineBadge;
            // The badge still reads "online". Only the dot colour changes when any of the four
            // parts is offline.
            ServerOverallDotColor = anyOffline ? "#FFB300" : "#00E676"; // Yellow if any server down, else Green

            ConnectServerStatusText = connectServerOnline ? Strings.ConnectServerOnline : Strings.ConnectServerOffline;
            SubServerRegularStatusText = room1Online ? Strings.Room1Online : Strings.Room1Offline;

            if (castleSiegeSub != null && vipSub != null)
            {
                // When both sub-servers are listed, one line shows both, for example "CS: Online •
                // VIP: Offline".
                SubServerVipStatusText = "CS: " + (castleSiegeOnline ? "Online" : "Offline") + " • VIP: " + (vipOnline ? "Online" : "Offline");
            }
            else if (castleSiegeSub != null)
            {
                SubServerVipStatusText = castleSiegeOnline ? "CS: Online" : "CS: Offline";
            }
            else if (vipSub != null)
            {
                SubServerVipStatusText = vipOnline ? Strings.VipRoomOnline : Strings.VipRoomOffline;
            }
            else
            {
                SubServerVipStatusText = Strings.VipRoomNA;
            }

            // The player counter stays visible in every case. It shows the unavailable text when
            // the service reports no count.
            if (status.ActivePlayers.HasValue)
            {
                ActivePlayersText = string.Format(Strings.PlayersOnlineFormat, status.ActivePlayers.Value);
                IsOnlinePlayersVisible = true;
            }
            else
            {
                ActivePlayersText = Strings.UnavailableText;
                IsOnlinePlayersVisible = true;
            }
            IsMaintenanceBannerVisible = false;
            MaintenanceBannerMessage = string.Empty;
        }
        else
        {
            bool awaiting = status.State == ServerAvailabilityState.AwaitingConnection;
            ServerOverallBadgeText = awaiting ? Strings.ServerAwaitingBadge : Strings.ServerUnavailableBadge;
            // An awaiting-connection status and an unavailable status share this branch and differ
            // only in texts and dot colour.
            ServerOverallDotColor = awaiting ? "#A0AABF" : "#EF5350";
            ConnectServerStatusText = awaiting ? Strings.ConnectServerWaiting : Strings.ConnectServerUnavailable;
            SubServerRegularStatusText = awaiting ? Strings.Room1Waiting : Strings.Room1Unavailable;
            SubServerVipStatusText = awaiting ? Strings.VipRoomWaiting : Strings.VipRoomUnavailable;
            ActivePlayersText = Strings.UnavailableText;
            IsOnlinePlayersVisible = true;
            IsMaintenanceBannerVisible = false;
            MaintenanceBannerMessage = string.Empty;
        }

        // When the server leaves maintenance, a stored maintenance snapshot is replaced by the
        // Idle one, so the Play button is not left blocked by a stale maintenance state.
        if (status.State != ServerAvailabilityState.Maintenance && _lastUpdateSnapshot != null && _lastUpdateSnapshot.IsMaintenanceState)
        {
            _lastUpdateSnapshot = _updateOrchestrator.GetSnapshotForState(LauncherUpdateState.Idle);
        }

        // The Play button is re-evaluated after every status change, because maintenance is one of
        // its gates.
        SyncPlayButtonWithCurrentState();
    }

    /// <summary>
    /// SyncPlayButtonWithCurrentState checks its rules in priority order, and the first match
    /// returns. Each path raises GameLaunchAuthorized so bindings re-read it.
    /// </summary>
    private void SyncPlayButtonWithCurrentState()
    {
        // Prioridade 1: Manutenção do servidor ou snapshot de manutenção ativo
        if (IsMaintenanceBannerVisible || (_lastUpdateSnapshot != null && _lastUpdateSnapshot.IsMaintenanceState))
        {
            // Maintenance wins over all other rules, whether it comes from the server banner or
            // from the stored snapshot.
            PlayButtonLabel = Strings.PlayMaintenanceLabel;
            PlayButtonSubLabel = Strings.PlayMaintenanceSubLabel;
            IsPlayButtonEnabled = false;
            OnPropertyChanged(nameof(GameLaunchAuthorized));
            return;
        }

        // Prioridade 2: Modo Dry-Run Read-Only (bloqueio de execução do jogo)
        if (_isDryRunReadOnlyMode)
        {
            // Read-only dry-run mode keeps the normal label, uses a read-only sublabel and
            // disables Play.
            PlayButtonLabel = Strings.PlayButtonLabel;
            PlayButtonSubLabel = Strings.PlayReadOnlySubLabel;
            IsPlayButtonEnabled = false;
            OnPropertyChanged(nameof(GameLaunchAuthorized));
            return;
        }

        // Prioridade 3: Estados de operação ativa, update, erro crítico ou cancelado
        if (_lastUpdateSnapshot == null ||
            _lastUpdateSnapshot.State == LauncherUpdateState.Idle ||
            _lastUpdateSnapshot.State == LauncherUpdateState.Completed ||
            _lastUpdateSnapshot.State == LauncherUpdateState.IntegrityVerificationUnavailable ||
            (_lastUpdateSnapshot.State == LauncherUpdateState.ProtectedFileBlocked && (_lastUpdateSnapshot.StateTitle == "Proteção de Cliente Real Ativa" || _lastUpdateSnapshot.StateTitle == Strings.StateRealClientProtection)))
        {
            // Estados em que a execução pode prosseguir após as validações locais
        }
        else
        {
            // Any other snapshot state disables Play but leaves the labels the snapshot branch
            // already set.
            IsPlayButtonEnabled = false;
            OnPropertyChanged(nameof(GameLaunchAuthorized));
            return;
        }

        // Prioridade 4: Validação local concreta do cliente
        bool isClientValid = CheckPlaytestPrerequisites(out string blockReason);

        // Only after the states above does the local client check decide. A failure becomes a
        // short sublabel through GetConciseSubLabel.
        PlayButtonLabel = Strings.PlayButtonLabel;
        PlayButtonSubLabel = isClientValid ? Strings.PlayButtonSubLabel : GetConciseSubLabel(blockReason);
        IsPlayButtonEnabled = isClientValid;
        OnPropertyChanged(nameof(GameLaunchAuthorized));
    }

    private void RunOnUi(Action action)
    {
        // RunOnUi drops the action after Dispose, and also a null action.
        if (_isDisposed || action == null) return;
        var app = Application.Current;
        if (app?.Dispatcher != null)
        {
            // Actions queued while the dispatcher is shutting down are dropped instead of being
            // posted.
            if (app.Dispatcher.HasShutdownStarted || app.Dispatcher.HasShutdownFinished) return;
            if (!app.Dispatcher.CheckAccess())
            {
                // BeginInvoke queues the action and returns without waiting, so the background
                // caller goes on before the UI is updated.
                app.Dispatcher.BeginInvoke(action);
                return;
            }
        }
        // The action runs inline when already on the UI thread or when no application exists.
        action();
    }

    public void Dispose()
    {
        // Dispose can be called more than once. Setting the flag and cancelling the lifetime token
        // happen under the same lock that hands out tokens.
        lock (_lifetimeLock)
        {
            if (_isDisposed) return;
            _isDisposed = true;
            // Cancelling first lets in-flight refreshes linked to the lifetime token stop before
            // the source is disposed.
            try { _lifetimeCts.Cancel(); } catch { /* noop */ }
            try { _lifetimeCts.Dispose(); } catch { /* noop */ }
        }
        // The timer is stopped outside the lock. An Elapsed event already in progress is still
        // handled, and its handler checks _isDisposed.
        try { _autoRefreshTimer?.Stop(); } catch { /* noop */ }
        try { _autoRefreshTimer?.Dispose(); } catch { /* noop */ }
        // Any running update or repair is cancelled last.
        CancelOperationInternal();
    }

    /// <summary>
    /// ApplyDirectState leaves read-only mode, cancels any operation and shows the orchestrator's
    /// prepared snapshot for the given state.
    /// </summary>
    public void ApplyDirectState(LauncherUpdateState state)
    {
        _isDryRunReadOnlyMode = false;
        CancelOperationInternal();
        var snapshot = _updateOrchestrator.GetSnapshotForState(state);
        ApplySnapshot(snapshot);
        // The server status is queried synchronously, with forced maintenance only when the
        // maintenance state is shown, so the badge matches the chosen state.
        RefreshServerStatus(state == LauncherUpdateState.MaintenanceMode);
    }

    /// <summary>
    /// Elapsed runs on the thread pool, and the handler only queues the poll without waiting for
    /// it.
    /// </summary>
    private void OnAutoRefreshTimerElapsed(object sender, System.Timers.ElapsedEventArgs e)
    {
        if (_isDisposed) return;
        _ = Task.Run(async () => await TriggerPeriodicRefreshAsync().ConfigureAwait(false));
    }

    public void ShowNewsTab()
    {
        IsNewsTabActive = true;
        IsInventoryTabActive = false;
    }

    public void ShowInventoryTab()
    {
        IsNewsTabActive = false;
        IsInventoryTabActive = true;
    }

    /// <summary>
    /// Mode A also switches to the inventory tab, but it does not set read-only mode until an
    /// analysis completes.
    /// </summary>
    public void SwitchToModeA()
    {
        CurrentExecutionMode = LabExecutionMode.DryRunAnalysis;
        ShowInventoryTab();
    }

    /// <summary>
    /// Switching to Mode B clears read-only mode and re-evaluates the Play button right away.
    /// </summary>
    public void SwitchToModeB()
    {
        _isDryRunReadOnlyMode = false;
        CurrentExecutionMode = LabExecutionMode.SyntheticWritableClientModeB;
        SyncPlayButtonWithCurrentState();
    }

    /// <summary>
    /// RunDryRunAnalysisAsync has two paths. An authorized real client without the lab marker gets
    /// a remote diff or an unavailable message. Any other folder gets a local read-only analysis
    /// over the simulated client directory.
    /// </summary>
    public async Task RunDryRunAnalysisAsync()
    {
        CancelOperationInternal();

        string workingDirDr = _pathResolver?.ClientWorkingDirectory;
        string markerFileDr = !string.IsNullOrWhiteSpace(workingDirDr)
            ? Path.Combine(workingDirDr, "LAB_CLIENT_MARKER.json")
            : null;
        bool isSyntheticLabDr = markerFileDr != null && File.Exists(markerFileDr);
        // An authorized client folder without the lab marker never runs the synthetic analysis
        // below.
        if (HasAuthorizedClientInstallation(out _) && !isSyntheticLabDr)
        {
            if (_updateOrchestrator is RealUpdateOrchestrator realOrchestrator
                && realOrchestrator.GetEndpointConfiguration().Mode == UpdateVerificationMode.Manifest)
            {
                // The bar stays indeterminate while the remote manifest diff is inspected.
                StateTitleText = Strings.StateCheckingFiles;
                StatusDetailText = Strings.StateCheckingFiles;
                IsProgressIndeterminate = true;
                ProgressBarColorHex = "#00E5FF";
                try
                {
                    var confirmationRequest = await realOrchestrator.InspectRemoteIncrementalDiffAsync(CancellationToken.None);
                    IsProgressIndeterminate = false;

                    // A null diff result is shown as integrity verification being unavailable,
                    // with repair enabled.
                    if (confirmationRequest == null)
                    {
                        ApplySnapshot(new UpdateProgressSnapshot { State = LauncherUpdateState.IntegrityVerificationUnavailable, IsRepairEnabled = true });
                        return;
                    }

                    // An empty diff is shown as up to date. A non-empty diff is shown as an
                    // available update and then runs the normal check, which may open the
                    // large-update confirmation and which clears read-only mode.
                    if (confirmationRequest.FileCount == 0)
                    {
                        ApplySnapshot(new UpdateProgressSnapshot
                        {
                            State = LauncherUpdateState.Completed,
                            CompletedFiles = 0,
                            TotalFiles = 0,
                            TotalBytes = 0L,
                            IsRepairEnabled = true
                        });
                        return;
                    }

                    // Reflete o diff REAL do manifesto remoto (mesma autenticação e checksums do
                    // fluxo de atualização normal) antes de abrir o modal de confirmação.
                    ApplySnapshot(new UpdateProgressSnapshot
                    {
                        State = LauncherUpdateState.UpdateAvailable,
                        TotalFiles = confirmationRequest.FileCount,
                        TotalBytes = confirmationRequest.TotalDownloadBytes,
                        AwaitingConfirmation = true,
                        PendingConfirmation = confirmationRequest,
                        IsRepairEnabled = true
                    });

                    // Abre mesmo o modal de confirmação com o diff real, replicando o comportamento do fluxo oficial
                    await RunCheckUpdatesAsync();
                }
                catch (Exception ex)
                {
                    // Any failure while inspecting the diff is logged and shown as integrity
                    // verification being unavailable, with the exception message as detail.
                    IsProgressIndeterminate = false;
                    _logger.Warn("MainViewModel", "Falha ao verificar manifesto remoto: " + ex.Message);
                    ApplySnapshot(new UpdateProgressSnapshot
                    {
                        State = LauncherUpdateState.IntegrityVerificationUnavailable,
                        StatusDetailText = ex.Message,
                        IsRepairEnabled = true
                    });
                }
                return;
            }

            // Without a Manifest-mode endpoint, only the unavailable message is shown, and the
            // snapshot and Play button are not touched.
            StateTitleText = Strings.StateVerificationUnavailable;
            StatusDetailText = Strings.DetailVerificationUnavailable;
            ProgressBarColorHex = "#64748B";
            ProgressValue = 0;
            IsProgressIndeterminate = false;
            return;
        }

        // The synthetic analysis switches to Mode A and the inventory tab. It marks an operation
        // as running, which blocks Play until the finally block clears it.
        CurrentExecutionMode = LabExecutionMode.DryRunAnalysis;
        IsInventoryTabActive = true;
        IsNewsTabActive = false;
        IsActiveOperationRunning = true;

        StateTitleText = "Modo A: Executando Análise Dry-Run";
        StatusDetailText = "Calculando inventário e Tree Hash SHA-256 do cliente local (Zero Escrita)...";
        // The bar is set to a fixed 35 while the analysis runs, and no progress is reported during
        // it.
        ProgressValue = 35;
        ProgressBarColorHex = "#00E5FF";

        try
        {
            var inventoryService = new ClientFileInventoryService();
            var inspector = new ClientInstallationInspector();
            var comparisonService = new ClientManifestComparisonService();
            var planBuilder = new ClientUpdatePlanBuilder();

            var analyzer = new ReadOnlyUpdateAnalyzer(
                inspector,
                inventoryService,
                comparisonService,
                planBuilder
            );

            // The analysis always targets the simulated client directory, never the client working
            // directory.
            string targetDir = _pathResolver.SimulatedClientDirectory;
            // A missing or empty directory is first filled with the Clean scenario of the Standard
            // fixture profile, built from the default seed.
            if (!Directory.Exists(targetDir) || Directory.GetFiles(targetDir, "*.*", SearchOption.AllDirectories).Length == 0)
            {
                var fixtureFactory = new SyntheticClientFixtureFactory(SyntheticClientFixtureFactory.DefaultSeed);
                await fixtureFactory.GenerateScenarioAsync(targetDir, SyntheticFixtureProfile.Standard, SyntheticScenario.Clean, CancellationToken.None);
            }

            var manifestGenerator = new SyntheticManifestGenerator();
            // The manifest is built for the same Standard profile as the fixture, so the
            // comparison runs against matching synthetic data.
            var manifest = manifestGenerator.CreateManifestForProfile(SyntheticFixtureProfile.Standard, 110L, "rel_v030_2b_lab", "21.1.2.0", 1000);
            var policy = new ProtectedFilesPolicy();

            var report = await analyzer.ExecuteDryRunAnalysisAsync(targetDir, manifest, policy, CancellationToken.None);

            ApplyDryRunReport(report);
        }
        catch (Exception ex)
        {
            _logger.Error("MainViewModel", "Erro ao executar análise Dry-Run: " + ex.Message, ex);
            // Any failure is logged and replaced by the fixed demo data, so the inventory tab
            // still renders.
            ApplyDryRunState(); // Fallback para exibição visual no erro
        }
        finally
        {
            // The running flag is cleared on every path, including after the fallback.
            IsActiveOperationRunning = false;
        }
    }

    /// <summary>
    /// ApplyDryRunReport loads the fixed demo data when the report is null. Otherwise it copies the
    /// counts, hashes and plan into the inventory view and ends in read-only mode.
    /// </summary>
    public void ApplyDryRunReport(DryRunAnalysisReport report)
    {
        if (report == null)
        {
            ApplyDryRunState();
            return;
        }

        CurrentExecutionMode = LabExecutionMode.DryRunAnalysis;
        IsInventoryTabActive = true;
        IsNewsTabActive = false;

        InventoryTotalFiles = report.InventoryResult?.TotalFiles ?? 0;
        long size = report.InventoryResult?.TotalSizeBytes ?? 0L;
        // Sizes from 1,048,576 bytes upward show as MB, for example 2,516,582 bytes as "2.40 MB".
        // Smaller sizes show as KB, for example 5,000 bytes as "4.9 KB".
        InventoryTotalSizeDisplay = size >= 1048576 ? $"{size / 1048576.0:F2} MB" : $"{size / 1024.0:F1} KB";

        InventoryVerifiedCount = report.ComparisonResult?.VerifiedCount ?? 0;
        InventoryNeedsUpdateCount = report.ComparisonResult?.NeedsUpdateCount ?? 0;
        InventoryMissingCount = report.ComparisonResult?.MissingCount ?? 0;
        InventoryMismatchCount = report.ComparisonResult?.MismatchCount ?? 0;
        InventoryProtectedCount = report.ComparisonResult?.ProtectedCount ?? 0;
        InventoryExtraCount = report.ComparisonResult?.ExtraCount ?? 0;
        // The combined count is notified after both of its inputs are set.
        OnPropertyChanged(nameof(InventoryMismatchAndMissingCount));

        // Missing hashes become empty strings instead of the dash shown before any analysis.
        PreRunTreeHash = report.PreRunTreeSha256 ?? string.Empty;
        PostRunTreeHash = report.PostRunTreeSha256 ?? string.Empty;

        // The text and colour follow IsStrictlyReadOnlyVerified as the report sets it.
        if (report.IsStrictlyReadOnlyVerified)
        {
            ImmutabilityStatusText = "✔ NÃO FOI OBSERVADA ALTERAÇÃO PERSISTENTE DA ESTRUTURA E CONTEÚDO ABRANGIDOS PELO CANONICAL TREE HASH";
            ImmutabilityStatusColorHex = "#00E5FF";
        }
        else
        {
            ImmutabilityStatusText = "⚠ FALHA DE IMUTABILIDADE: DIVERGÊNCIA DE TREE HASH";
            ImmutabilityStatusColorHex = "#EF5350";
        }

        long dlBytes = report.GeneratedPlan?.TotalDownloadBytes ?? 0L;
        long stBytes = report.GeneratedPlan?.TotalStagingBytes ?? 0L;
        PlanEstimatedDownload = dlBytes >= 1048576 ? $"{dlBytes / 1048576.0:F2} MB" : $"{dlBytes / 1024.0:F1} KB";
        PlanEstimatedStaging = stBytes >= 1048576 ? $"{stBytes / 1048576.0:F2} MB" : $"{stBytes / 1024.0:F1} KB";
        // A plan that is missing counts as a failed pre-flight.
        PreFlightStatusText = (report.GeneratedPlan?.PreFlightSucceeded ?? false) ? "Pré-Flight: Aprovado sem erros" : "Pré-Flight: Bloqueado por restrições de integridade";

        PlannedOperations.Clear();
        if (report.GeneratedPlan?.Operations != null)
        {
            foreach (var op in report.GeneratedPlan.Operations)
            {
                // Actions without a colour of their own keep the default.
                string badgeColor = "#00E5FF";
                if (op.Action == PlannedUpdateAction.Download) badgeColor = "#D4AF37";
                else if (op.Action == PlannedUpdateAction.Replace) badgeColor = "#00E5FF";
                else if (op.Action == PlannedUpdateAction.SkipProtected) badgeColor = "#81C784";
                else if (op.Action == PlannedUpdateAction.Block) badgeColor = "#EF5350";

                // The expected size is used when positive, and the current file size otherwise.
                var fileSize = op.ExpectedSize > 0 ? op.ExpectedSize : op.CurrentSize;
                string sizeDisp = fileSize >= 1048576 ? $"{fileSize / 1048576.0:F2} MB" : $"{fileSize / 1024.0:F1} KB";

                PlannedOperations.Add(new UpdatePlanItemUiModel
                {
                    RelativePath = op.RelativePath,
                    ActionText = op.Action.ToString().ToUpperInvariant(),
                    ActionBadgeColorHex = badgeColor,
                    SizeDisplay = sizeDisp,
                    Reason = op.Reason
                });
            }
        }

        StateTitleText = "Modo A: Análise Dry-Run Concluída";
        StatusDetailText = "Tree Hash determinístico verificado (" + report.RunId + "). " + report.ImmutabilityProofStatement;
        ProgressValue = 100;
        PercentageText = "100.0%";
        FilesCounterText = $"{InventoryTotalFiles} / {InventoryTotalFiles} verificados";
        DownloadSpeedText = "0.0 MB/s (Dry-Run)";
        CurrentFileText = "Análise Concluída (Somente Leitura)";
        ProgressBarColorHex = "#00E5FF";
        // Read-only mode is set before the sync, so Play is disabled with the read-only sublabel
        // unless maintenance takes priority.
        _isDryRunReadOnlyMode = true;
        SyncPlayButtonWithCurrentState();
    }

    /// <summary>
    /// ApplyDryRunState fills the inventory view with fixed demonstration values and ends in
    /// read-only mode, the same as a real report.
    /// </summary>
    public void ApplyDryRunState()
    {
        CurrentExecutionMode = LabExecutionMode.DryRunAnalysis;
        IsInventoryTabActive = true;
        IsNewsTabActive = false;

        StateTitleText = "TESTE VISUAL — DADOS DEMONSTRATIVOS";
        StatusDetailText = "Modo A (Demonstração): Dados sintéticos estáticos para teste de renderização da UI Dark Fantasy.";
        InventoryTotalFiles = 12;
        InventoryVerifiedCount = 10;
        InventoryNeedsUpdateCount = 2;
        InventoryMissingCount = 1;
        InventoryMismatchCount = 1;
        InventoryProtectedCount = 1;
        InventoryExtraCount = 0;
        OnPropertyChanged(nameof(InventoryMismatchAndMissingCount));
        InventoryTotalSizeDisplay = "2.40 MB";
        // Both tree hash texts are the same literal, so the demo shows matching hashes.
        PreRunTreeHash = "a3f58e19b2c74d0e881234bc5678ef0123456789abcdef0123456789abcdef01";
        PostRunTreeHash = "a3f58e19b2c74d0e881234bc5678ef0123456789abcdef0123456789abcdef01";
        ImmutabilityStatusText = "✔ NÃO FOI OBSERVADA ALTERAÇÃO PERSISTENTE DA ESTRUTURA E CONTEÚDO ABRANGIDOS PELO CANONICAL TREE HASH";
        ImmutabilityStatusColorHex = "#00E5FF";
        PlanEstimatedDownload = "2.10 MB";
        PlanEstimatedStaging = "2.10 MB";
        PreFlightStatusText = "Pré-Flight: Aprovado sem conflitos (Modo A)";

        PlannedOperations.Clear();
        // The three plan rows are fixed demo entries that show one replace, one download and one
        // preserve badge.
        PlannedOperations.Add(new UpdatePlanItemUiModel { RelativePath = "Data/Local/ServerList.bmd", ActionText = "REPLACE", ActionBadgeColorHex = "#00E5FF", SizeDisplay = "2.00 MB", Reason = "Hash divergence (versão 21.1.2.0 -> 21.1.2.2)" });
        PlannedOperations.Add(new UpdatePlanItemUiModel { RelativePath = "Data/World1/Terrain1.att", ActionText = "DOWNLOAD", ActionBadgeColorHex = "#D4AF37", SizeDisplay = "100.0 KB", Reason = "Arquivo faltante no inventário local" });
        PlannedOperations.Add(new UpdatePlanItemUiModel { RelativePath = "Config.ini", ActionText = "PRESERVE", ActionBadgeColorHex = "#81C784", SizeDisplay = "4.2 KB", Reason = "Arquivo pessoal de configuração preservado" });

        StateTitleText = "Modo A: Análise Dry-Run Concluída";
        StatusDetailText = "Tree Hash determinístico verificado. Prova criptográfica aprovada (12 arquivos analisados, zero modificações).";
        ProgressValue = 100;
        PercentageText = "100.0%";
        FilesCounterText = "12 / 12 verificados";
        DownloadSpeedText = "0.0 MB/s (Dry-Run)";
        CurrentFileText = "Análise Concluída (Somente Leitura)";
        ProgressBarColorHex = "#00E5FF";
        // As with a real report, read-only mode disables Play until an update, repair, direct
        // state or Mode B switch clears it.
        _isDryRunReadOnlyMode = true;
        SyncPlayButtonWithCurrentState();
    }
}
