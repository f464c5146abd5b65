/*
 * Holds every piece of launcher interface text for one language as one sealed object whose
 * properties can only be assigned in an object initializer. Only the two language-identity
 * properties have defaults, so a new instance names itself as English before anything is set.
 * Because the type is a class and not a record, there is no with-expression copy. Switching
 * language therefore means building a whole new instance and handing that one to whatever reads
 * the texts.
 */
namespace CyteZa.Launcher.Contracts;

/// <summary>
/// Contrato imutável com todas as strings localizadas da interface do Launcher.
/// </summary>
public sealed class LauncherLocalizedStrings
{
    /// <summary>
    /// Defaults separately from LanguageDisplay, so an initializer that sets only this code still
    /// reports the display name as "English".
    /// </summary>
    public string LanguageCode { get; init; } = "Eng";
    /// <summary>
    /// Paired with LanguageCode and, like every property here, fixed once construction ends,
    /// because an init accessor rejects assignment outside an initializer.
    /// </summary>
    public string LanguageDisplay { get; init; } = "English";

    // Header & General
    /// <summary>
    /// Every property from here on has no initializer. Any text not assigned when the object is
    /// built stays null rather than empty.
    /// </summary>
    public string MainWindowTitle { get; init; }
    public string HeaderSecurityStatus { get; init; }
    public string CopyButton { get; init; }
    public string CopyAccountTooltip { get; init; }
    public string SettingsButton { get; init; }
    public string MinimizeTooltip { get; init; }
    public string CloseTooltip { get; init; }

    // Server Status
    public string ServersOnlineBadge { get; init; }
    /// <summary>
    /// Together with ServersOnlineBadge, these give four status badges: online, maintenance,
    /// awaiting and unavailable. Unlike the per-server groups below, this group has no offline
    /// badge.
    /// </summary>
    public string ServerMaintenanceBadge { get; init; }
    public string ServerAwaitingBadge { get; init; }
    public string ServerUnavailableBadge { get; init; }
    
    public string PlayersOnlineFormat { get; init; }
    public string UnavailableText { get; init; }
    public string MaintenanceShortText { get; init; }

    // Connect Server
    public string ConnectServerOnline { get; init; }
    /// <summary>
    /// The connect server, Room 1 and the VIP room each get the same five state texts: online,
    /// offline, maintenance, waiting and unavailable. Adding a state to one group means adding a
    /// matching property to the other two to keep them parallel.
    /// </summary>
    public string ConnectServerOffline { get; init; }
    public string ConnectServerMaintenance { get; init; }
    public string ConnectServerWaiting { get; init; }
    public string ConnectServerUnavailable { get; init; }

    // Room 1 (Server 1)
    public string Room1Online { get; init; }
    public string Room1Offline { get; init; }
    public string Room1Maintenance { get; init; }
    public string Room1Waiting { get; init; }
    public string Room1Unavailable { get; init; }

    // Vip Room (Server 2)
    public string VipRoomOnline { get; init; }
    public string VipRoomOffline { get; init; }
    public string VipRoomMaintenance { get; init; }
    public string VipRoomWaiting { get; init; }
    public string VipRoomUnavailable { get; init; }
    /// <summary>
    /// Only the VIP room has this sixth text; the connect server and Room 1 have no counterpart.
    /// </summary>
    public string VipRoomNA { get; init; }

    // Banner
    public string BannerArchitectureLabel { get; init; }
    public string BannerArchitectureValue { get; init; }
    public string PrevBannerButton { get; init; }
    public string NextBannerButton { get; init; }
    public string MaintenanceModeActivePrefix { get; init; }

    // Official News
    public string OfficialNoticeBadge { get; init; }
    public string OpenOnWebsiteButton { get; init; }

    // Tabs
    public string NewsTabButton { get; init; }
    public string InventoryTabButton { get; init; }

    // News Panel
    public string NewsSectionTitle { get; init; }
    public string NewsSectionSubtitle { get; init; }
    public string OfficialBadge { get; init; }
    public string FilterAll { get; init; }
    public string FilterNews { get; init; }
    public string FilterEvents { get; init; }
    public string FilterMaintenance { get; init; }
    
    public string NewsLoadingMessage { get; init; }
    public string NewsUnavailableMessage { get; init; }
    public string NewsEmptyAllMessage { get; init; }
    public string NewsEmptyCategoryFormat { get; init; }

    // Inventory Panel
    public string InventorySectionTitle { get; init; }
    public string InventorySectionSubtitle { get; init; }

    // Metrics
    public string MetricTotalFiles { get; init; }
    public string MetricVerifiedSha256 { get; init; }
    public string MetricMismatchedMissing { get; init; }
    public string MetricPreservedUser { get; init; }

    // Details
    public string TreeHashHeader { get; init; }
    public string ImmutabilityAwaiting { get; init; }
    public string ImmutabilityVerified { get; init; }
    public string ImmutabilityFailed { get; init; }
    public string UpdatePlanHeader { get; init; }
    public string PreFlightReady { get; init; }

    // Actions
    public string RunIntegrityVerificationButton { get; init; }

    // Button Labels & Sub-Labels
    public string VerifyButtonLabel { get; init; }
    /// <summary>
    /// Verify and Repair each have a label, a sub-label and a tooltip. The Play button below has
    /// several label and sub-label sets and no tooltip.
    /// </summary>
    public string VerifyButtonSubLabel { get; init; }
    public string VerifyButtonTooltip { get; init; }

    public string RepairButtonLabel { get; init; }
    public string RepairButtonSubLabel { get; init; }
    public string RepairButtonTooltip { get; init; }

    public string PlayButtonLabel { get; init; }
    public string PlayButtonSubLabel { get; init; }

    /// <summary>
    /// Play texts do not form complete pairs. Normal, maintenance and updating have both a label
    /// and a sub-label. Read-only and security error have only a sub-label, and unavailable has
    /// only a label, so each of these is shown next to a text from another set.
    /// </summary>
    public string PlayMaintenanceLabel { get; init; }
    public string PlayMaintenanceSubLabel { get; init; }

    public string PlayReadOnlySubLabel { get; init; }
    public string PlayUnavailableLabel { get; init; }
    public string PlaySecurityErrorSubLabel { get; init; }
    public string PlayUpdatingLabel { get; init; }
    public string PlayUpdatingSubLabel { get; init; }

    // Status Box
    public string SubLabelAwaitingVerification { get; init; }
    /// <summary>
    /// Eight sub-label texts describe why the client is not ready. They run alongside the Play
    /// sub-labels above rather than replacing them.
    /// </summary>
    public string SubLabelFolderNotSet { get; init; }
    public string SubLabelExecutableMissing { get; init; }
    public string SubLabelDataFolderMissing { get; init; }
    public string SubLabelAccessBlocked { get; init; }
    public string SubLabelInMaintenance { get; init; }
    public string SubLabelProcessing { get; init; }
    public string SubLabelVerificationRequired { get; init; }

    /// <summary>
    /// Eleven State texts are listed here. StateUpdateError and StateGameRunningUpdateBlocked sit
    /// further down in the security modal group, so a search for every state text must cover both
    /// places.
    /// </summary>
    public string StateReadyToCheck { get; init; }
    public string StateCheckingFiles { get; init; }
    public string StateUpdateAvailable { get; init; }
    public string StateDownloadingFiles { get; init; }
    public string StateApplyingUpdate { get; init; }
    public string StateClientUpToDate { get; init; }
    public string StateUpdateCompleted { get; init; }
    public string StateVerificationUnavailable { get; init; }
    public string StateOperationCancelled { get; init; }
    public string StateLabModeNoManifest { get; init; }
    public string StateRealClientProtection { get; init; }

    /// <summary>
    /// Verification unavailable, lab mode without manifest and real client protection each exist as
    /// both a State text and a Detail text. Translating one of these means updating both.
    /// </summary>
    public string DetailVerificationUnavailable { get; init; }
    public string DetailClientReadyFormat { get; init; }
    public string DetailClientBlockedFormat { get; init; }
    public string DetailAllFilesVerified { get; init; }
    public string DetailAllFilesUpdated { get; init; }
    public string DetailFilesNeedUpdateFormat { get; init; }
    public string DetailLabModeNoManifest { get; init; }
    public string DetailRealClientProtection { get; init; }
    public string DetailAccountCopiedFormat { get; init; }
    public string DetailClipboardError { get; init; }
    public string DetailClientStartedFormat { get; init; }
    
    /// <summary>
    /// Stands alone among the status texts, with no State or Detail prefix.
    /// </summary>
    public string FilesCounterFormat { get; init; }

    // Security Modal / Executions
    public string ModalSecurityHeader { get; init; }
    public string ModalCloseButton { get; init; }
    public string ModalExecutionNotAllowed { get; init; }

    /// <summary>
    /// Although placed under the security modal heading, this text and the five after it concern
    /// update retries, update errors, a running game blocking an update, self-update restarts and
    /// download progress.
    /// </summary>
    public string RetryUpdateButton { get; init; }
    public string StateUpdateError { get; init; }
    public string StateGameRunningUpdateBlocked { get; init; }
    public string DetailGameRunningUpdateBlocked { get; init; }
    public string DetailSelfUpdateRestarting { get; init; }
    public string DownloadingProgressMbFormat { get; init; }

    // Update Confirmation Header (Negative Attack / Conflict)
    public string UpdateConfirmBadge { get; init; }
    /// <summary>
    /// The confirmation group holds a badge, a header, a summary, a subtext and separate yes and no
    /// button texts. That makes six properties to fill for each language.
    /// </summary>
    public string UpdateConfirmHeader { get; init; }
    public string UpdateConfirmSummaryFormat { get; init; }
    public string UpdateConfirmSubtext { get; init; }
    public string UpdateConfirmYesButton { get; init; }
    public string UpdateConfirmNoButton { get; init; }

    // ==========================================
    // SETTINGS WINDOW LABELS
    // ==========================================
    public string SettingsWindowTitleFormat { get; init; }
    public string SettingsWindowSubtitleFormat { get; init; }

    public string SettingsHeaderTitle { get; init; }
    public string SettingsLocalPrefsBadge { get; init; }

    public string SettingsResolutionHeader { get; init; }
    public string SettingsDisplayModeHeader { get; init; }
    public string SettingsWindowedMode { get; init; }
    public string SettingsFullscreenMode { get; init; }

    public string SettingsSoundCheckbox { get; init; }
    public string SettingsMusicCheckbox { get; init; }
    public string SettingsVolumeLabel { get; init; }

    public string SettingsAccountHeader { get; init; }
    public string SettingsAccountSubHeader { get; init; }
    public string SettingsAccountUsernameLabel { get; init; }
    public string SettingsRememberAccountCheckbox { get; init; }
    /// <summary>
    /// This text is separate from the main window's CopyButton, and SettingsAccountCopiedFormat
    /// below is separate from DetailAccountCopiedFormat. The same copy action therefore has two
    /// sets of texts to translate.
    /// </summary>
    public string SettingsCopyAccountButton { get; init; }
    public string SettingsClearAccountButton { get; init; }
    public string SettingsAccountHelpText { get; init; }
    public string SettingsAccountSavedFeedback { get; init; }
    public string SettingsAccountClearedFeedback { get; init; }
    public string SettingsAccountCopiedFormat { get; init; }

    public string SettingsLanguageHeader { get; init; }
    public string SettingsLanguageDescription { get; init; }

    public string SettingsClientFolderHeader { get; init; }
    public string SettingsBrowseFolderButton { get; init; }
    public string SettingsBrowseDialogTitle { get; init; }
    /// <summary>
    /// Five folder-check texts cover an empty value, a missing folder, a missing executable, a
    /// missing data folder and a valid folder. The main window uses its own SubLabelFolderNotSet,
    /// SubLabelExecutableMissing and SubLabelDataFolderMissing for similar cases.
    /// </summary>
    public string SettingsFolderEmptyWarn { get; init; }
    public string SettingsFolderNotFoundErr { get; init; }
    public string SettingsFolderNoExeErr { get; init; }
    public string SettingsFolderNoDataErr { get; init; }
    public string SettingsFolderValidFormat { get; init; }

    /// <summary>
    /// Feedback texts span loading, saving, a successful save, a save made while the game runs, a
    /// save error and restored defaults.
    /// </summary>
    public string SettingsLoadedFeedback { get; init; }
    public string SettingsSavingFeedback { get; init; }
    public string SettingsSavedSuccessFeedback { get; init; }
    public string SettingsSavedGameRunningFeedback { get; init; }
    public string SettingsSaveErrorFormat { get; init; }
    public string SettingsDefaultsRestoredFeedback { get; init; }
    public string SettingsRestoreDefaultsButton { get; init; }
    public string SettingsSaveButton { get; init; }
    /// <summary>
    /// Kept apart from ModalCloseButton and the header's CloseTooltip, so each close control can
    /// carry its own wording.
    /// </summary>
    public string SettingsCloseButton { get; init; }
}
