using System;
using System.IO;
using System.Windows;
using AbCommons.Helpers;
using AbCommons.Models;
using AbCommons.Models.Enums;
using AbLog.Commons;
using AbLog.Commons.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Services;
using MinoDor;

namespace BankingBrowser
{
    public partial class App : Application
    {
        public static AppSettings Settings { get; private set; }

        public static bool IsChipVersion =>
            AbstractApplication.AppInformation?.Purpose == Purpose.Chip;

        private IAbLog _log;
        private WhitelistService _whitelistService;
        private TelemetryService _telemetryService;
        private DownloadLocationService _downloadLocationService;
        private HackCheckService _hackCheckService;
        private PasswordGeneratorService _passwordGeneratorService;

        /// <summary>The program's own application information; this build is a trial.</summary>
        private static AppInformation CreateAppInformation()
        {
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

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            AppInformation appInformation = CreateAppInformation();
            AbstractApplication.AppInformation = appInformation;
            string settingsPath = ApplicationPathHelper.GetApplicationJsonSettingsPath(appInformation);
            _log = new FileLog(Path.Combine(Path.GetDirectoryName(settingsPath), "BankingBrowser.log"));
            AbstractApplication.Log = _log;

            Settings = SettingsMigrationService.LoadSettingsAtStartup(
                settingsPath, appInformation, (message, ex) => _log.Error(message, ex));

            _whitelistService = new WhitelistService(Settings, _log);
            _telemetryService = new TelemetryService(_log);
            _downloadLocationService = new DownloadLocationService();
            _hackCheckService = new HackCheckService(_log);
            _passwordGeneratorService = new PasswordGeneratorService();
        }
    }
}
