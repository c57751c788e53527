/*
 * Extends the shared settings view model with this browser's own options. Each options property
 * writes straight through to the shared AppSettings and saves at once. SaveAndNotify debounces the
 * SettingsSaved event so that a burst of changes raises it once. A reset, an import or an export
 * works on the same AppSettings instance. A change to banking-mode reset on startup is published
 * on the message hub, and property-change notifications refresh the bound controls.
 */
using AbCommons.Models;
using MinoDor.ViewModel.ViewModels.Settings;
using AbLanguage;
using AbLanguage.Interface;
using AbLog.Commons.Interfaces;
using BankingBrowser.Interfaces;
using Easy.MessageHub;
using System;
using System.IO;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.Helpers;
using MinoDor.Model;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using BankingBrowser.Model.Messages;
using BankingBrowser.Services;

namespace BankingBrowser.ViewModel.ViewModels
{
    /// <summary>
    /// Settings panel with MinoDor library sections plus BankingBrowser custom sections.
    /// </summary>
    public class SettingsViewModel : SettingsViewModelBase
    {
        private readonly IMessageHub _messageHub;
        private readonly ITelemetryService _telemetryService;
        private SettingsCategory _selectedCategory;
        /// <summary>
        /// Created on the first save and then reused. Its Tick runs on the UI dispatcher.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer _toastDebounce;
        public event EventHandler SettingsSaved;

        public AppSettings Settings { get; }

        public SettingsCategory SelectedCategory
        {
            get => _selectedCategory;
            set => SetProperty(ref _selectedCategory, value);
        }

        public string BackgroundImagePath
        {
            get => Settings.CustomBackgroundImagePath;
            set
            {
                if (Settings.CustomBackgroundImagePath == value) return;
                Settings.CustomBackgroundImagePath = value;
                SaveAndNotify();
                InvokePropertyChanged();
            }
        }

        public string DownloadFolderPath
        {
            get => Settings.DefaultDownloadFolder;
            set
            {
                if (Settings.DefaultDownloadFolder == value) return;
                Settings.DefaultDownloadFolder = value;
                SaveAndNotify();
                InvokePropertyChanged();
            }
        }

        public bool AlwaysAskDownloadLocation
        {
            get => Settings.AlwaysAskDownloadLocation;
            set
            {
                if (Settings.AlwaysAskDownloadLocation == value) return;
                Settings.AlwaysAskDownloadLocation = value;
                SaveAndNotify();
                InvokePropertyChanged();
                InvokePropertyChanged(nameof(IsDownloadFolderEnabled));
            }
        }

        public bool IsDownloadFolderEnabled => !Settings.AlwaysAskDownloadLocation;

        public bool SiteLoadTimeoutEnabled
        {
            get => Settings.SiteLoadTimeoutEnabled;
            set
            {
                if (Settings.SiteLoadTimeoutEnabled == value) return;
                Settings.SiteLoadTimeoutEnabled = value;
                SaveAndNotify();
                InvokePropertyChanged();
                InvokePropertyChanged(nameof(IsSiteLoadTimeoutSecondsEnabled));
            }
        }

        public int SiteLoadTimeoutSeconds
        {
            get => Settings.SiteLoadTimeoutSeconds;
            set
            {
                // The value is clamped to 5–999 seconds, so 2 becomes 5 and 1500 becomes 999.
                var clamped = Math.Max(5, Math.Min(999, value));
                if (Settings.SiteLoadTimeoutSeconds == clamped) return;
                Settings.SiteLoadTimeoutSeconds = clamped;
                SaveAndNotify();
                InvokePropertyChanged();
                InvokePropertyChanged(nameof(SiteLoadTimeoutSecondsText));
            }
        }

        public string SiteLoadTimeoutSecondsText
        {
            get => Settings.SiteLoadTimeoutSeconds.ToString();
            set
            {
                // Text that does not parse as an integer falls back to 5. Parsed values go through
                // the clamp.
                if (int.TryParse(value?.Trim(), out var seconds))
                    SiteLoadTimeoutSeconds = seconds;
                else
                    SiteLoadTimeoutSeconds = 5;
                // This is raised every time, because the numeric setter returns early without
                // notifying when the clamped value is unchanged. For example, typing "2" over a
                // stored 5 still redraws the box as "5".
                InvokePropertyChanged();
            }
        }

        public bool IsSiteLoadTimeoutSecondsEnabled => Settings.SiteLoadTimeoutEnabled;

        public bool IsBankingModeResetsOnStartupEnabled =>
            !RestrictedFeatureLimits.IsRestrictedBuild;

        public bool ShowBankingModeRestartProBadge =>
            RestrictedFeatureLimits.IsRestrictedBuild;

        public bool BankingModeResetsOnStartup
        {
            // The getter passes the stored flag through RestrictedFeatureLimits, and the setter
            // ignores writes in a restricted build.
            get => RestrictedFeatureLimits.AppliesBankingModeResetOnStartup(
                Settings.BankingModeResetsOnStartup);
            set
            {
                if (!IsBankingModeResetsOnStartupEnabled)
                    return;
                if (Settings.BankingModeResetsOnStartup == value)
                    return;
                Settings.BankingModeResetsOnStartup = value;
                SaveAndNotify();
                InvokePropertyChanged();
                // Published only after the new value is saved, and only when the value actually
                // changed.
                _messageHub.Publish(new BankingModeResetSettingChanged(value));
            }
        }

        /// <summary>
        /// Cleared at the start of every import, so it holds a path only after a successful legacy
        /// import.
        /// </summary>
        public string LastLegacyImportBackupPath { get; private set; }

        /// <summary>
        /// Each call writes the settings immediately, but SettingsSaved fires only 600 ms after the
        /// last call. For example, three changes made 200 ms apart give three saves and one event
        /// about 600 ms after the third. Stopping and then restarting the timer is what moves that
        /// deadline.
        /// </summary>
        private void SaveAndNotify()
        {
            Settings.Save();
            if (_toastDebounce == null)
            {
                _toastDebounce = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
                {
                    Interval = TimeSpan.FromMilliseconds(600)
                };
                _toastDebounce.Tick += (_, __) =>
                {
                    _toastDebounce.Stop();
                    SettingsSaved?.Invoke(this, EventArgs.Empty);
                };
            }

            _toastDebounce.Stop();
            _toastDebounce.Start();
        }

        public ICommand SelectCategoryCommand { get; }
        public ICommand ResetBackgroundImageCommand { get; }
        public ICommand SaveSettingsCommand { get; }
        public ICommand ResetBrowserSettingsCommand { get; }

        public SettingsViewModel(
            AppInformation appInformation,
            AppSettings settings,
            IAbLog logger,
            ILanguage language,
            IMessageHub messageHub,
            ITelemetryService telemetryService,
            string userEmail,
            SettingsExportImportConfiguration configuration = null)
            : base(appInformation, settings, logger, language as Language, userEmail, configuration)
        {
            _messageHub = messageHub;
            _telemetryService = telemetryService;
            Settings = settings;

            SelectCategoryCommand = new RelayCommandGeneric<SettingsCategory>(
                c => SelectCategory(c));
            ResetBackgroundImageCommand = new RelayCommand(_ => BackgroundImagePath = string.Empty);
            // An explicit save raises SettingsSaved at once, without the debounce.
            SaveSettingsCommand = new RelayCommand(_ =>
            {
                Settings.Save();
                SettingsSaved?.Invoke(this, EventArgs.Empty);
            });
            ResetBrowserSettingsCommand = new RelayCommand(_ => ResetBrowserSettings());

            messageHub.Subscribe<SelectSettingsCategory>(msg => SelectCategory(msg.Category));
        }

        private void SelectCategory(SettingsCategory category)
        {
            SelectedCategory = category;
        }

        private void ResetBrowserSettings()
        {
            // The old flag is captured so the hub message is published only when the reset
            // actually changes it.
            var previousBankingModeReset = Settings.BankingModeResetsOnStartup;
            Settings.ResetBrowserSectionToDefaults();
            NotifyBrowserSectionBindingsChanged();

            if (Settings.BankingModeResetsOnStartup != previousBankingModeReset)
                _messageHub.Publish(new BankingModeResetSettingChanged(Settings.BankingModeResetsOnStartup));

            _telemetryService.RecordEvent("settings", "resetBrowserSettings");
            SaveAndNotify();
        }

        private void NotifyBrowserSectionBindingsChanged()
        {
            InvokePropertyChanged(nameof(Settings));
            InvokePropertyChanged(nameof(AlwaysAskDownloadLocation));
            InvokePropertyChanged(nameof(IsDownloadFolderEnabled));
            InvokePropertyChanged(nameof(DownloadFolderPath));
            InvokePropertyChanged(nameof(SiteLoadTimeoutEnabled));
            InvokePropertyChanged(nameof(IsSiteLoadTimeoutSecondsEnabled));
            InvokePropertyChanged(nameof(SiteLoadTimeoutSeconds));
            InvokePropertyChanged(nameof(SiteLoadTimeoutSecondsText));
            InvokePropertyChanged(nameof(BankingModeResetsOnStartup));
        }

        public void SetBackgroundImage(string path)
        {
            BackgroundImagePath = path ?? string.Empty;
        }

        public void SetDownloadFolder(string path)
        {
            DownloadFolderPath = path ?? string.Empty;
        }

        /// <summary>
        /// Returns null on success and the exception message on failure. Runtime window, language
        /// and version state is first written into the live settings. A copy bound to filePath is
        /// then cleared of machine-specific paths and saved, so the live settings keep their own
        /// paths.
        /// </summary>
        public string ExportSettings(string filePath)
        {
            try
            {
                CaptureRuntimeStateForExport();
                var export = new AppSettings(filePath);
                export.CopyFrom(Settings);
                export.ClearMachineSpecificPaths();
                export.Save();
                _telemetryService.RecordEvent("settings", "export");
                return null;
            }
            catch (Exception ex)
            {
                _telemetryService.RecordEvent("settings", "export", "result=failure");
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns null on success. Otherwise it returns an error text, which can be empty when no
        /// message is available, or the code "LEGACY_FORMAT_UNRECOGNIZED". Legacy files are
        /// migrated into the application's settings folder, and modern files are loaded directly.
        /// The result is then copied into the live settings, stripped of machine-specific paths,
        /// saved and announced to the bindings.
        /// </summary>
        public string ImportSettings(string filePath)
        {
            LastLegacyImportBackupPath = null;
            var previousBankingModeReset = Settings.BankingModeResetsOnStartup;

            try
            {
                var analysis = SettingsMigrationService.AnalyzeImportFile(filePath);
                if (!analysis.IsAnalyzable)
                {
                    RecordImportFailure(analysis.ErrorMessage ?? "unrecognized");
                    return analysis.ErrorMessage ?? string.Empty;
                }

                if (analysis.IsLegacyFormat)
                {
                    if (!SettingsMigrationService.IsOldFormatFile(filePath))
                    {
                        RecordImportFailure("legacyUnrecognized");
                        return "LEGACY_FORMAT_UNRECOGNIZED";
                    }

                    // The migration gets the folder of the application's JSON settings file and
                    // the file's full path. The backup path it reports is kept for the caller.
                    var workingSettingsDirectory = Path.GetDirectoryName(
                        ApplicationPathHelper.GetApplicationJsonSettingsPath(AppInformation));
                    var canonicalModernSettingsPath = ApplicationPathHelper.GetApplicationJsonSettingsPath(AppInformation);
                    string backupPath;
                    var migrated = SettingsMigrationService.TryApplyLegacyImport(
                        filePath,
                        workingSettingsDirectory,
                        canonicalModernSettingsPath,
                        "LegacySettingsImport",
                        out backupPath);
                    if (migrated == null)
                    {
                        RecordImportFailure("migrationFailed");
                        return "Migration failed.";
                    }

                    Settings.CopyFrom(migrated);
                    LastLegacyImportBackupPath = backupPath;
                }
                else
                {
                    var loaded = AppSettings.Load(filePath);
                    if (loaded == null)
                    {
                        RecordImportFailure("invalid");
                        return string.Empty;
                    }

                    Settings.CopyFrom(loaded);
                }

                Settings.ClearMachineSpecificPaths();
                if (Settings.BankingModeResetsOnStartup != previousBankingModeReset)
                    _messageHub.Publish(new BankingModeResetSettingChanged(Settings.BankingModeResetsOnStartup));
                SaveAndNotify();
                NotifyImportedSettingsChanged();
                _telemetryService.RecordEvent("settings", "import", analysis.IsLegacyFormat ? "format=legacy" : "format=current");
                return null;
            }
            catch (Exception ex)
            {
                RecordImportFailure("error");
                return ex.Message;
            }
        }

        private void RecordImportFailure(string reason)
        {
            _telemetryService.RecordEvent("settings", "import", $"result=failure;reason={reason}");
        }

        private void CaptureRuntimeStateForExport()
        {
            var mainWindow = System.Windows.Application.Current?.MainWindow;
            if (mainWindow != null)
            {
                Settings.IsMainWindowMaximized = mainWindow.WindowState == System.Windows.WindowState.Maximized;
                // A maximised window stores no bounds. A normal window stores its current size and
                // position.
                if (Settings.IsMainWindowMaximized)
                {
                    Settings.MainWindowWidth = null;
                    Settings.MainWindowHeight = null;
                    Settings.MainWindowLeft = null;
                    Settings.MainWindowTop = null;
                }
                else
                {
                    Settings.MainWindowWidth = mainWindow.Width;
                    Settings.MainWindowHeight = mainWindow.Height;
                    Settings.MainWindowLeft = mainWindow.Left;
                    Settings.MainWindowTop = mainWindow.Top;
                }
            }

            if (_language?.SelectedLanguage != null)
                Settings.Language = _language.SelectedLanguage.LanguageName;

            Settings.Version = BankingBrowser.Properties.Settings.Default.Version;
            // Exports are always stamped with the current schema version.
            Settings.SchemaVersion = AppSettings.CurrentSchemaVersion;
        }

        /// <summary>
        /// Refreshes the browser-section bindings plus the background image path, since an import
        /// can replace both.
        /// </summary>
        private void NotifyImportedSettingsChanged()
        {
            NotifyBrowserSectionBindingsChanged();
            InvokePropertyChanged(nameof(BackgroundImagePath));
        }
    }

}
