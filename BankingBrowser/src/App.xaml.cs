/*
 * Starts the program: it builds the application information, log, settings and language, then runs
 * the registration. Only when the registration succeeds does it create the message hub, the
 * services, the view models and the main window. All view models share the one hub, settings
 * object and log made here, and the static properties expose them to the views. The order of steps
 * matters: the log comes before the settings so that load errors can be written, and the language
 * is set before the registration, which gets its culture.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using AbCommons.Helpers;
using AbCommons.Models;
using AbCommons.Models.Enums;
using AbLanguage;
using AbLanguage.Model;
using AbLog.Commons;
using AbLog.Commons.Interfaces;
using AbRegistration;
using AbRegistration.ViewModel;
using BankingBrowser.Model;
using BankingBrowser.Model.Messages;
using BankingBrowser.Services;
using BankingBrowser.View.Windows;
using BankingBrowser.ViewModel.ViewModels;
using Easy.MessageHub;
using MinoDor;

namespace BankingBrowser
{
    public partial class App : Application
    {
        public static AppSettings Settings { get; private set; }

        /// <summary>
        /// The null-conditional makes this false, not a crash, while no application information has
        /// been set.
        /// </summary>
        public static bool IsChipVersion =>
            AbstractApplication.AppInformation?.Purpose == Purpose.Chip;

        // The view models of the main window and its panels, created at start.
        public static MainWindowViewModel MainWindowViewModel { get; private set; }
        public static SettingsViewModel SettingsViewModel { get; private set; }
        public static PasswordGeneratorViewModel PasswordGeneratorViewModel { get; private set; }
        public static BreachCheckViewModel BreachCheckViewModel { get; private set; }
        public static FavoritesViewModel FavoritesViewModel { get; private set; }
        public static HistoryViewModel HistoryViewModel { get; private set; }
        public static DownloadViewModel DownloadViewModel { get; private set; }
        public static WhitelistViewModel WhitelistViewModel { get; private set; }

        private IAbLog _log;
        private IMessageHub _messageHub;
        private Language _language;
        /// <summary>
        /// The dictionary that currently holds the language's texts. It is kept so that
        /// ApplyLanguage can remove it on the next switch.
        /// </summary>
        private ResourceDictionary _languageResources;

        /// <summary>The program's own application information; this build is a trial.</summary>
        private static AppInformation CreateAppInformation()
        {
            // Purpose Trial makes the registration facade report ApplicationType.Trial, because
            // only Full, or a paid Store build, gives Full.
            return new AppInformation
            {
                AppId = "BankingBrowser",
                AppName = "BankingBrowser",
                Title = "Banking Browser",
                Version = "9.0.0",
                Affiliate = "default",
                Purpose = Purpose.Trial,
                Features = new Features { LoginEnabled = true, LiteRegistration = false }
            };
        }

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            AppInformation appInformation = CreateAppInformation();
            AbstractApplication.AppInformation = appInformation;
            // The log file goes in the same folder as the JSON settings file.
            string settingsPath = ApplicationPathHelper.GetApplicationJsonSettingsPath(appInformation);
            _log = new FileLog(Path.Combine(Path.GetDirectoryName(settingsPath), "BankingBrowser.log"));
            AbstractApplication.Log = _log;

            // Errors while loading are sent to the log, which already exists at this point.
            Settings = SettingsMigrationService.LoadSettingsAtStartup(
                settingsPath, appInformation, (message, ex) => _log.Error(message, ex));

            // Offers English and German, with the language saved in the settings passed in as the
            // selection.
            _language = new Language(
                new[] { new LanguageMeta("en-US", "English"), new LanguageMeta("de-DE", "Deutsch") },
                Settings.Language);
            AbstractApplication.Language = _language;
            // The texts of the selected language; swapped before the view models read theirs again.
            ApplyLanguage(_language.SelectedLanguage);
            // Each later switch of language replaces the dictionary again through the same method.
            _language.LanguageChanged += ApplyLanguage;

            // The registration runs before any window of the program; without it the program ends.
            if (!await AbRegistrationFacade.ComposeAsync(appInformation, new CultureInfo(_language.SelectedLanguage.LanguageName)))
            {
                // Ends the program before any hub, view model or main window has been created.
                Shutdown();
                return;
            }

            _messageHub = new MessageHub();
            var whitelistService = new WhitelistService(Settings, _log);
            var telemetryService = new TelemetryService(_log);

            // User can be null, and then the settings panel gets a null email.
            SettingsViewModel = new SettingsViewModel(appInformation, Settings, _log, _language, _messageHub,
                telemetryService, RegistrationViewModel.Instance.User?.Email);
            PasswordGeneratorViewModel = new PasswordGeneratorViewModel(new PasswordGeneratorService(), Settings, _log,
                telemetryService);
            BreachCheckViewModel = new BreachCheckViewModel(new HackCheckService(_log), _messageHub, _log, telemetryService);
            FavoritesViewModel = new FavoritesViewModel(Settings, _messageHub, _log, telemetryService);
            HistoryViewModel = new HistoryViewModel(_messageHub, Settings, _log);
            DownloadViewModel = new DownloadViewModel(_messageHub, Settings, _log);
            // The guided tour has no static property, so it reaches the views only through
            // MainWindowViewModel.
            var guidedTour = new GuidedTourViewModel(_messageHub, Settings, _log, _language);
            MainWindowViewModel = new MainWindowViewModel(_log, _messageHub, whitelistService, telemetryService,
                new NewTabPageService(), new DownloadLocationService(), Settings, guidedTour, _language, appInformation);
            // After the main window's model: the hub calls subscribers in order, and the trusted sites
            // panel reloads on AddUrlToWhitelist only once the entry has been added.
            WhitelistViewModel = new WhitelistViewModel(whitelistService, _messageHub, _log, telemetryService, Settings);

            // Restricted builds send the user to the buy screen (a stand-in that answers unpaid).
            _messageHub.Subscribe<ShowBuyScreen>(_ => Dispatcher.Invoke(() => Billing.BuyScreen.Show(MainWindow)));

            // MainWindow is assigned before ShutdownMode changes, so that closing this window ends
            // the program. Until now the registration window could be open without a main window.
            MainWindow = new MainWindow { DataContext = MainWindowViewModel };
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MainWindow.Show();
        }

        /// <summary>Merges the language's dictionary of texts in place of the previous one.</summary>
        private void ApplyLanguage(LanguageMeta language)
        {
            // On the first call the field is still null, so nothing is removed.
            Resources.MergedDictionaries.Remove(_languageResources);
            // The file is picked by language code, for example en-US.xaml for English.
            _languageResources = new ResourceDictionary
            {
                Source = new Uri($"/BankingBrowser;component/src/Languages/{language.LanguageName}.xaml", UriKind.Relative)
            };
            Resources.MergedDictionaries.Add(_languageResources);
        }
    }
}
