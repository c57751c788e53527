/*
 * Holds the application's persisted settings: browser behaviour, appearance, downloads, banking
 * mode, the user whitelist, bookmarks and history, on top of what BaseSettings already stores.
 * Instances are created empty with initializer defaults, loaded from a file through the generic
 * base loader, or filled from another instance with CopyFrom. CopyFrom is how the migration
 * service moves freshly mapped legacy data onto an instance bound to the real settings path before
 * saving. Save always runs RestrictedFeatureLimits.ApplyToSettings first, so the edition's limits
 * are written into the file and also changed on this object in memory.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using AbCommons.Models;
using MinoDor;
using BankingBrowser.Interfaces;

namespace BankingBrowser.Model
{
    /// <summary>
    /// The initializers below are the defaults. ResetBrowserSectionToDefaults reads them back by
    /// building a throwaway instance with the parameterless constructor.
    /// </summary>
    public class AppSettings : BaseSettings
    {
        /// <summary>
        /// The migration service treats a file whose SchemaVersion is 1 or higher as current. It
        /// stamps migrated settings with this value so they are not migrated again.
        /// </summary>
        public const int CurrentSchemaVersion = 1;

        // Browser
        public bool ShowDownloadOverviewOnNewDownload { get; set; } = true;
        public bool SiteLoadTimeoutEnabled { get; set; } = false;
        public int SiteLoadTimeoutSeconds { get; set; } = 30;
        public bool BlockPopups { get; set; } = true;
        public bool OpenPopupAsNewTab { get; set; } = false;
        public bool UseSearchEngineOnInvalidUrl { get; set; } = true;
        /// <summary>
        /// Stored as a prefix that the search text is appended to. Legacy template URLs are
        /// rewritten into this form, ending in "=", during migration.
        /// </summary>
        public string SearchEngineUrl { get; set; } = "https://www.bing.com/search?q=";
        public bool AllowUnsafeCertificates { get; set; } = false;
        public bool OpenFavoriteInNewTab { get; set; } = false;
        public string NewTabUrl { get; set; } = "";
        public string StartupUrl { get; set; } = "";
        public bool RandomizeUserAgent { get; set; } = false;
        public bool ShowTooltipsOnFavorites { get; set; } = true;

        // Appearance
        public string CustomBackgroundImagePath { get; set; } = "";

        // Downloads
        public bool AlwaysAskDownloadLocation { get; set; } = false;
        /// <summary>
        /// Has no initializer, so it is null until loaded or set. ClearMachineSpecificPaths sets it
        /// to empty, and ResetBrowserSectionToDefaults fills it with the Windows Downloads folder.
        /// </summary>
        public string DefaultDownloadFolder { get; set; }

        // Banking mode
        public bool BankingModeResetsOnStartup { get; set; } = true;
        public bool LastBankingModeActive { get; set; } = true;
        public bool ClearClipboardAfterTimeout { get; set; } = true;
        public int ClipboardClearTimeoutSeconds { get; set; } = 30;

        // Pre-seeded and user-configured whitelist entries (persisted)
        public List<WhitelistEntry> UserWhitelistEntries { get; set; } = new List<WhitelistEntry>();

        // Persisted browser state
        public List<Bookmark> Bookmarks { get; set; } = new List<Bookmark>();
        /// <summary>
        /// Legacy migration does not map history, so settings migrated from an old file start with
        /// an empty history.
        /// </summary>
        public List<HistoryEntry> BrowsingHistory { get; set; } = new List<HistoryEntry>();

        // UI state
        public bool HasShownGuidedTour { get; set; } = false;

        // Schema metadata (used when importing legacy v1 settings)
        public int SchemaVersion { get; set; } = CurrentSchemaVersion;

        /// <summary>
        /// The migration service builds instances this way before calling Save, so the path given
        /// here is the file the result is written to.
        /// </summary>
        public AppSettings(string path)
            : base(path)
        {
        }

        /// <summary>
        /// Creates an instance with only initializer defaults. Migration mapping fills one of these
        /// before it is copied onto a path-bound instance.
        /// </summary>
        public AppSettings()
            : base()
        {
        }

        /// <summary>
        /// Delegates to the generic BaseSettings loader with this type as the target.
        /// </summary>
        public static AppSettings Load(string filePath)
        {
            return Load<AppSettings>(filePath);
        }

        /// <summary>
        /// Copies all properties from <paramref name="source"/> into this instance.
        /// </summary>
        public void CopyFrom(AppSettings source)
        {
            // A null source leaves every value unchanged instead of resetting it.
            if (source == null)
            {
                return;
            }

            // The base-class values come first, then this class's own properties.
            Language = source.Language;
            Version = source.Version;
            IsAutomaticUpdateEnabled = source.IsAutomaticUpdateEnabled;
            MainWindowWidth = source.MainWindowWidth;
            MainWindowHeight = source.MainWindowHeight;
            MainWindowLeft = source.MainWindowLeft;
            MainWindowTop = source.MainWindowTop;
            IsMainWindowMaximized = source.IsMainWindowMaximized;
            ReplaceSettingsOnRestart = source.ReplaceSettingsOnRestart;
            IsFirstStart = source.IsFirstStart;
            IsExpired = source.IsExpired;
            LastApplicationType = source.LastApplicationType;
            SubscriptionActivatedScreenShown = source.SubscriptionActivatedScreenShown;

            ShowDownloadOverviewOnNewDownload = source.ShowDownloadOverviewOnNewDownload;
            SiteLoadTimeoutEnabled = source.SiteLoadTimeoutEnabled;
            SiteLoadTimeoutSeconds = source.SiteLoadTimeoutSeconds;
            BlockPopups = source.BlockPopups;
            OpenPopupAsNewTab = source.OpenPopupAsNewTab;
            UseSearchEngineOnInvalidUrl = source.UseSearchEngineOnInvalidUrl;
            SearchEngineUrl = source.SearchEngineUrl;
            AllowUnsafeCertificates = source.AllowUnsafeCertificates;
            OpenFavoriteInNewTab = source.OpenFavoriteInNewTab;
            NewTabUrl = source.NewTabUrl;
            StartupUrl = source.StartupUrl;
            RandomizeUserAgent = source.RandomizeUserAgent;
            ShowTooltipsOnFavorites = source.ShowTooltipsOnFavorites;
            CustomBackgroundImagePath = source.CustomBackgroundImagePath;
            AlwaysAskDownloadLocation = source.AlwaysAskDownloadLocation;
            DefaultDownloadFolder = source.DefaultDownloadFolder;
            BankingModeResetsOnStartup = source.BankingModeResetsOnStartup;
            LastBankingModeActive = source.LastBankingModeActive;
            HasShownGuidedTour = source.HasShownGuidedTour;
            ClearClipboardAfterTimeout = source.ClearClipboardAfterTimeout;
            ClipboardClearTimeoutSeconds = source.ClipboardClearTimeoutSeconds;
            SchemaVersion = source.SchemaVersion;
            // The three lists are copied through CloneList. Later adds or removes on either
            // instance do not show up in the other, but the element objects themselves are still
            // shared.
            UserWhitelistEntries = CloneList(source.UserWhitelistEntries);
            Bookmarks = CloneList(source.Bookmarks);
            BrowsingHistory = CloneList(source.BrowsingHistory);
        }

        /// <summary>
        /// A null source list becomes an empty list, so the copied lists are never null after
        /// CopyFrom.
        /// </summary>
        private static List<T> CloneList<T>(IList<T> source)
        {
            return source != null ? source.ToList() : new List<T>();
        }

        /// <summary>
        /// Clears paths that belong to the exporting machine so validation can pick defaults on import.
        /// </summary>
        public void ClearMachineSpecificPaths()
        {
            // Empty strings replace the exporting machine's paths. The existing summary describes
            // what happens on import.
            CustomBackgroundImagePath = string.Empty;
            DefaultDownloadFolder = string.Empty;
        }
        public void ResetBrowserSectionToDefaults()
        {
            // This fresh instance is used only to read the property initializer values. Using it
            // means the defaults are written in one place.
            AppSettings defaults = new AppSettings();
            ShowDownloadOverviewOnNewDownload = defaults.ShowDownloadOverviewOnNewDownload;
            SiteLoadTimeoutEnabled = defaults.SiteLoadTimeoutEnabled;
            SiteLoadTimeoutSeconds = defaults.SiteLoadTimeoutSeconds;
            BlockPopups = defaults.BlockPopups;
            OpenPopupAsNewTab = defaults.OpenPopupAsNewTab;
            UseSearchEngineOnInvalidUrl = defaults.UseSearchEngineOnInvalidUrl;
            SearchEngineUrl = defaults.SearchEngineUrl;
            AllowUnsafeCertificates = defaults.AllowUnsafeCertificates;
            OpenFavoriteInNewTab = defaults.OpenFavoriteInNewTab;
            NewTabUrl = defaults.NewTabUrl;
            StartupUrl = defaults.StartupUrl;
            RandomizeUserAgent = defaults.RandomizeUserAgent;
            // The banking-mode and download-location flags are reset here as well as the browser
            // options.
            BankingModeResetsOnStartup = defaults.BankingModeResetsOnStartup;
            AlwaysAskDownloadLocation = defaults.AlwaysAskDownloadLocation;
            // Unlike the other values, this one comes from the helper's lookup of the Windows
            // Downloads folder rather than from the null initializer.
            DefaultDownloadFolder = Helpers.DownloadHelper.GetWindowsDownloadsFolder(
                AbstractApplication.Log);
        }

        /// <summary>
        /// Saves settings with restricted-edition feature limits applied.
        /// </summary>
        public override void Save()
        {
            // In a restricted build this forces BankingModeResetsOnStartup to true and trims
            // enabled whitelist entries to the quota. In a full build it re-enables every user
            // whitelist entry. Either way it runs before the file is written.
            RestrictedFeatureLimits.ApplyToSettings(this);
            base.Save();
        }
    }
}
