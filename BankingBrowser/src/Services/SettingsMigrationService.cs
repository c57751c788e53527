/*
 * Detects settings files written by older application versions and converts them into the current
 * AppSettings. Detection is cheap: regexes pull Version and SchemaVersion out of the raw text, and
 * a substring test looks for the old "favorites" or "whiteList" keys. Importing first copies the
 * source to a timestamped backup, then deserializes it into OldSettings, maps the fields across,
 * copies the result onto an instance bound to the target path, and saves it. At startup the
 * settings file is tried in this order: migrate it in place if it is legacy, otherwise load it
 * normally, otherwise migrate a discovered legacy candidate, and finally fall back to defaults.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using AbCommons.Models;
using MinoDor;
using BankingBrowser.Model;
using BankingBrowser.Model.Migration;

namespace BankingBrowser.Services
{
    /// <summary>
    /// Imports settings from pre-schema application versions (format v1–v8 / schema 0).
    /// </summary>
    public static class SettingsMigrationService
    {
        /// <summary>
        /// Version values below this count as legacy unless SchemaVersion says otherwise. Migrated
        /// settings are stamped with this version.
        /// </summary>
        public const int FirstVersionWithNewFormat = 9;

        /// <summary>
        /// Resource key returned when an import file has no <see cref="AppSettings.Version"/> field.
        /// </summary>
        public const string MissingVersionError = "MISSING_VERSION";

        /// <summary>
        /// Resource key returned when the file uses a legacy version value but is not the known legacy settings format.
        /// </summary>
        public const string LegacyFormatUnrecognizedError = "LEGACY_FORMAT_UNRECOGNIZED";

        /// <summary>
        /// The leading quote stops this from matching inside "SchemaVersion". It takes the first
        /// "Version" key anywhere in the text and accepts an integer or a decimal such as 8.5. A
        /// quoted value such as "8" does not match and is reported as a missing version.
        /// </summary>
        private static readonly Regex VersionRegex = new Regex(
            "\"Version\"\\s*:\\s*([0-9]+(?:\\.[0-9]+)?)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Accepts only a bare integer.
        /// </summary>
        private static readonly Regex SchemaVersionRegex = new Regex(
            "\"SchemaVersion\"\\s*:\\s*([0-9]+)",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Inspects a settings file to determine whether it is a readable AppSettings file.
        /// Legacy versions require full deserialization and can still fail import after a backup is created.
        /// </summary>
        public static ImportFileAnalysis AnalyzeImportFile(string filePath)
        {
            // IsAnalyzable stays false on every early return. Callers such as IsLegacySettingsFile
            // treat that as "not legacy".
            ImportFileAnalysis result = new ImportFileAnalysis();

            try
            {
                if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
                {
                    result.ErrorMessage = "The settings file could not be found.";
                    return result;
                }

                // The whole file is read, and everything below works on that text rather than on
                // parsed JSON.
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                if (string.IsNullOrWhiteSpace(json))
                {
                    result.ErrorMessage = "The settings file is empty.";
                    return result;
                }

                // Only the first non-blank character is checked. A file that fails here is not
                // valid JSON at all, while one that passes may still be malformed.
                string trimmed = json.TrimStart();
                if (!trimmed.StartsWith("{", StringComparison.Ordinal))
                {
                    result.ErrorMessage = "The settings file is not a valid JSON document.";
                    return result;
                }

                Match versionMatch = VersionRegex.Match(json);
                if (!versionMatch.Success)
                {
                    // This returns the resource key constant rather than a readable message, so
                    // callers can localize it.
                    result.ErrorMessage = MissingVersionError;
                    return result;
                }

                // Invariant culture makes "8.5" parse with a dot on every system locale.
                double version;
                if (!double.TryParse(
                        versionMatch.Groups[1].Value,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out version))
                {
                    result.ErrorMessage = "The settings file contains an invalid Version value.";
                    return result;
                }

                // A missing or unparsable SchemaVersion stays null. For example, a value too large
                // for an int fails TryParse, and IsLegacyVersion treats null like 0.
                int? schemaVersion = null;
                Match schemaMatch = SchemaVersionRegex.Match(json);
                int schemaParsed;
                if (schemaMatch.Success &&
                    int.TryParse(
                        schemaMatch.Groups[1].Value,
                        NumberStyles.Integer,
                        CultureInfo.InvariantCulture,
                        out schemaParsed))
                {
                    schemaVersion = schemaParsed;
                }

                result.IsAnalyzable = true;
                result.Version = version;
                result.SchemaVersion = schemaVersion;
                result.IsLegacyFormat = IsLegacyVersion(version, schemaVersion);
            }
            catch (Exception ex)
            {
                // Any read or parse exception becomes the error message, and the result stays
                // unanalyzable.
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Copies the import file to a timestamped backup in the application settings folder.
        /// </summary>
        public static string TryBackupLegacyImportFile(
            string importFilePath,
            string settingsDirectory,
            out string backupFilePath,
            string backupNamePrefix = "LegacySettingsImport")
        {
            // Set to null first so that every early return hands back a null path. A null return
            // value means success, and a non-null return is the error text.
            backupFilePath = null;

            try
            {
                if (string.IsNullOrWhiteSpace(settingsDirectory))
                {
                    return "The application settings folder could not be determined.";
                }

                // Creating the directory is harmless if it already exists, and it ensures the copy
                // has a destination.
                Directory.CreateDirectory(settingsDirectory);

                // The original extension is kept inside the name, giving
                // <prefix>_<yyyyMMdd_HHmmss>.json.bak. Files without an extension are treated as
                // .json.
                string extension = Path.GetExtension(importFilePath);
                if (string.IsNullOrEmpty(extension))
                {
                    extension = ".json";
                }

                string fileName =
                    $"{backupNamePrefix}_{DateTime.Now:yyyyMMdd_HHmmss}{extension}.bak";
                backupFilePath = Path.Combine(settingsDirectory, fileName);
                // Existing files are never overwritten. A second backup in the same second throws,
                // the error is returned, and the import stops.
                File.Copy(importFilePath, backupFilePath, overwrite: false);
                return null;
            }
            catch (Exception ex)
            {
                // The path is cleared because the copy may have failed after the path was
                // computed.
                backupFilePath = null;
                return ex.Message;
            }
        }

        /// <summary>
        /// Loads application settings at startup, importing from a legacy file when needed.
        /// </summary>
        public static AppSettings LoadSettingsAtStartup(
            string settingsPath,
            AppInformation appInformation,
            Action<string, Exception> logError = null)
        {
            // The default instance is bound to the settings path, so a later Save writes to it
            // even when nothing was loaded.
            AppSettings defaultSettings = new AppSettings(settingsPath);
            if (string.IsNullOrWhiteSpace(settingsPath))
            {
                return defaultSettings;
            }

            // Backups are written next to the settings file.
            string settingsDirectory = Path.GetDirectoryName(settingsPath);

            // When the current settings file is itself legacy, it is backed up and then
            // overwritten with the migrated result. If that fails, the normal load below is still
            // attempted.
            if (IsLegacySettingsFile(settingsPath))
            {
                AppSettings migrated = TryApplyLegacyImport(
                    settingsPath,
                    settingsDirectory,
                    settingsPath,
                    "LegacySettingsAutoImport",
                    out _);
                if (migrated != null)
                {
                    return migrated;
                }
            }

            if (File.Exists(settingsPath))
            {
                try
                {
                    // A load failure is logged and not rethrown, so startup goes on to legacy
                    // discovery and then to defaults.
                    AppSettings loaded = AppSettings.Load(settingsPath);
                    if (loaded != null)
                    {
                        return loaded;
                    }
                }
                catch (Exception ex)
                {
                    logError?.Invoke("Loading settings failed!", ex);
                }
            }

            // Asks the discovery service for another legacy file. A migrated candidate is saved to
            // settingsPath, and the candidate file itself is left untouched apart from its backup.
            string legacyCandidate = LegacySettingsDiscoveryService.FindLegacyCandidate(
                appInformation,
                settingsPath);
            if (!string.IsNullOrWhiteSpace(legacyCandidate))
            {
                AppSettings migrated = TryApplyLegacyImport(
                    legacyCandidate,
                    settingsDirectory,
                    settingsPath,
                    "LegacySettingsAutoImport",
                    out _);
                if (migrated != null)
                {
                    return migrated;
                }
            }

            // Reached when nothing could be loaded or migrated.
            return defaultSettings;
        }

        /// <summary>
        /// Backs up the import file, migrates legacy data, and persists the result to <paramref name="targetSettingsPath"/>.
        /// </summary>
        /// <param name="backupFilePath">Path to the timestamped backup copy when backup succeeds.</param>
        public static AppSettings TryApplyLegacyImport(
            string sourceFilePath,
            string settingsDirectory,
            string targetSettingsPath,
            string backupNamePrefix,
            out string backupFilePath)
        {
            backupFilePath = null;

            // The source is re-analyzed here, so direct callers cannot import a file that is not
            // legacy.
            if (string.IsNullOrWhiteSpace(sourceFilePath) ||
                !IsLegacySettingsFile(sourceFilePath))
            {
                return null;
            }

            // Migration proceeds only after the backup succeeds. A failed backup returns null with
            // backupFilePath also null.
            if (TryBackupLegacyImportFile(
                    sourceFilePath,
                    settingsDirectory,
                    out backupFilePath,
                    backupNamePrefix) != null)
            {
                return null;
            }

            // Any failure inside the migration yields null. The file on disk is left untouched
            // apart from the backup already made.
            MigrationResult migrationResult = MigrateFromOldFormat(sourceFilePath);
            if (!migrationResult.Success || migrationResult.MigratedSettings == null)
            {
                return null;
            }

            // With no target path, the migrated settings overwrite the source file itself.
            AppSettings migrated = new AppSettings(
                string.IsNullOrWhiteSpace(targetSettingsPath) ? sourceFilePath : targetSettingsPath);
            // MigrateFromOldFormat returns an instance with no path. Copying it onto this bound
            // instance is what lets Save write to the target.
            migrated.CopyFrom(migrationResult.MigratedSettings);
            // Saving applies RestrictedFeatureLimits, so in a restricted build the migrated
            // whitelist is trimmed to the quota before it is written.
            migrated.Save();
            return migrated;
        }

        /// <summary>
        /// Backs up the import file, migrates legacy data, and persists the result.
        /// </summary>
        public static AppSettings TryApplyLegacyImport(
            string sourceFilePath,
            string settingsDirectory,
            string targetSettingsPath = null,
            string backupNamePrefix = "LegacySettingsImport")
        {
            string backupFilePath;
            // Convenience overload that discards the backup path.
            return TryApplyLegacyImport(
                sourceFilePath,
                settingsDirectory,
                targetSettingsPath,
                backupNamePrefix,
                out backupFilePath);
        }

        /// <summary>
        /// All three tests must pass. A Version 8 file without the "favorites" or "whiteList" keys
        /// is not treated as legacy, and the file is read twice.
        /// </summary>
        private static bool IsLegacySettingsFile(string filePath)
        {
            ImportFileAnalysis analysis = AnalyzeImportFile(filePath);
            return analysis.IsAnalyzable &&
                   analysis.IsLegacyFormat &&
                   IsOldFormatFile(filePath);
        }

        private static AppSettings BindSettingsPath(AppSettings settings, string settingsPath)
        {
            if (settings == null)
            {
                return null;
            }

            AppSettings bound = new AppSettings(settingsPath);
            bound.CopyFrom(settings);
            return bound;
        }

        /// <summary>
        /// Detects the pre-schema settings format (has top-level "favorites" or "whiteList" arrays).
        /// </summary>
        public static bool IsOldFormatFile(string filePath)
        {
            // This is a plain substring test with no space allowed before the colon. Read errors
            // count as "not old format".
            try
            {
                string json = File.ReadAllText(filePath, Encoding.UTF8);
                return json.Contains("\"favorites\":") || json.Contains("\"whiteList\":");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Deserializes the legacy file and maps it to the new <see cref="AppSettings"/>.
        /// </summary>
        public static MigrationResult MigrateFromOldFormat(string oldFilePath)
        {
            MigrationResult result = new MigrationResult();

            try
            {
                OldSettings oldSettings;
                // FileShare.Read lets other readers open the file while it is being deserialized.
                using (FileStream fs = new FileStream(oldFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(OldSettings));
                    // Malformed JSON throws here. The exception message becomes the result's
                    // ErrorMessage, and Success stays false.
                    oldSettings = (OldSettings)ser.ReadObject(fs);
                }

                if (oldSettings == null)
                {
                    result.ErrorMessage = "The file could not be parsed as an older-version settings file.";
                    return result;
                }

                // Fields not mapped below keep their initializer defaults, for example
                // SiteLoadTimeoutSeconds stays 30.
                AppSettings migrated = new AppSettings();
                MapSettings(oldSettings, migrated);

                result.Success = true;
                result.MigratedSettings = migrated;
            }
            catch (Exception ex)
            {
                result.ErrorMessage = ex.Message;
            }

            return result;
        }

        /// <summary>
        /// Examples: (8, null) and (8.9, 0) are legacy, while (8, 1) and (9, null) are not. Any
        /// SchemaVersion of 1 or more overrides the version number.
        /// </summary>
        private static bool IsLegacyVersion(double version, int? schemaVersion)
        {
            if (schemaVersion.HasValue && schemaVersion.Value >= 1)
            {
                return false;
            }

            return version < FirstVersionWithNewFormat;
        }

        private static void MapSettings(OldSettings old, AppSettings target)
        {
            // Browser
            target.ShowDownloadOverviewOnNewDownload = old.PopupDownloadWindowOnNewDownload;
            target.SiteLoadTimeoutEnabled = old.UseConnectionTimeout;
            target.BlockPopups = old.BlockPopUps;
            target.OpenPopupAsNewTab = old.CreateTabInsteadOfPopups;
            target.AllowUnsafeCertificates = old.AllowUnsecureCertificate;
            target.UseSearchEngineOnInvalidUrl = old.UseSearchEngineOn404;
            target.RandomizeUserAgent = old.RandomizeUserAgent;
            target.ShowTooltipsOnFavorites = old.ShowToolTips;
            target.OpenFavoriteInNewTab = old.CreateNewTabOnFavoriteClick;

            // Only a non-blank result replaces the default search prefix.
            string normalizedSearch = NormalizeSearchEngineUrl(
                old.DefaultSearchEngineUrl,
                old.DefaultSearchEngineReplacer);
            if (!string.IsNullOrWhiteSpace(normalizedSearch))
            {
                target.SearchEngineUrl = normalizedSearch;
            }

            // Downloads
            target.AlwaysAskDownloadLocation = old.AlwaysAskForDownloadLocation;
            // The folder is kept only if it exists on this machine. Otherwise
            // DefaultDownloadFolder stays null.
            if (!string.IsNullOrWhiteSpace(old.DefaultDownloadLocation) &&
                Directory.Exists(old.DefaultDownloadLocation))
            {
                target.DefaultDownloadFolder = old.DefaultDownloadLocation;
            }

            // Appearance / navigation
            if (!string.IsNullOrWhiteSpace(old.BackgroundImagePath) &&
                File.Exists(old.BackgroundImagePath))
            {
                target.CustomBackgroundImagePath = old.BackgroundImagePath;
            }

            // A blank Language keeps the base default.
            if (!string.IsNullOrEmpty(old.StartupPageUrl))
            {
                target.StartupUrl = old.StartupPageUrl;
            }

            if (!string.IsNullOrWhiteSpace(old.Language))
            {
                target.Language = old.Language;
            }

            // Updates / window (inherited from BaseSettings)
            target.IsAutomaticUpdateEnabled = old.IsAutomaticUpdateEnabled;
            target.MainWindowWidth = old.MainWindowWidth;
            target.MainWindowHeight = old.MainWindowHeight;
            target.MainWindowLeft = old.MainWindowLeft;
            target.MainWindowTop = old.MainWindowTop;
            target.IsMainWindowMaximized = old.IsMainWindowMaximized;
            target.IsExpired = old.IsExpired;
            target.ReplaceSettingsOnRestart = old.ReplaceSettingsOnRestart;

            // Stamping schema 1 and version 9 makes the saved file analyze as non-legacy, so the
            // next startup loads it normally instead of migrating again.
            target.SchemaVersion = AppSettings.CurrentSchemaVersion;
            target.Version = FirstVersionWithNewFormat;

            target.Bookmarks = MapFavorites(old.Favorites);
            target.UserWhitelistEntries = MapWhitelist(old.WhiteList);
        }

        /// <summary>
        /// Entries with a blank URL are dropped. A blank name falls back to the URL as the title.
        /// </summary>
        private static List<Bookmark> MapFavorites(List<OldFavoriteEntry> oldFavorites)
        {
            List<Bookmark> result = new List<Bookmark>();

            if (oldFavorites == null)
            {
                return result;
            }

            foreach (OldFavoriteEntry entry in oldFavorites)
            {
                if (string.IsNullOrWhiteSpace(entry.Url))
                {
                    continue;
                }

                result.Add(new Bookmark
                {
                    Title = string.IsNullOrWhiteSpace(entry.Name) ? entry.Url : entry.Name,
                    Url = entry.Url,
                    DateAdded = ParseOldDate(entry.CreationDate, DateTime.UtcNow)
                });
            }

            return result;
        }

        /// <summary>
        /// Entries with a blank domain are dropped. Each kept entry gets a new Id, its enabled
        /// state from the legacy Display flag, and wildcard subdomain matching.
        /// </summary>
        private static List<WhitelistEntry> MapWhitelist(List<OldWhitelistEntry> oldList)
        {
            List<WhitelistEntry> result = new List<WhitelistEntry>();

            if (oldList == null)
            {
                return result;
            }

            foreach (OldWhitelistEntry entry in oldList)
            {
                if (string.IsNullOrWhiteSpace(entry.Domain))
                {
                    continue;
                }

                result.Add(new WhitelistEntry
                {
                    Id = Guid.NewGuid(),
                    DisplayName = string.IsNullOrWhiteSpace(entry.Title) ? entry.Domain : entry.Title,
                    Hostname = entry.Domain,
                    FaviconUrl = entry.Favicon,
                    IsEnabled = entry.Display,
                    WildcardSubdomains = true,
                    IsBuiltIn = false,
                    DateAdded = DateTime.Now
                });
            }

            return result;
        }

        /// <summary>
        /// Only the exact "dd/MM/yyyy HH:mm:ss" form parses. Its result has an unspecified
        /// DateTimeKind, while the fallback callers pass is UTC.
        /// </summary>
        private static DateTime ParseOldDate(string dateStr, DateTime fallback)
        {
            if (string.IsNullOrEmpty(dateStr))
            {
                return fallback;
            }

            DateTime parsed;
            if (DateTime.TryParseExact(
                    dateStr,
                    "dd/MM/yyyy HH:mm:ss",
                    CultureInfo.InvariantCulture,
                    DateTimeStyles.None,
                    out parsed))
            {
                return parsed;
            }

            return fallback;
        }

        /// <summary>
        /// Converts replacer-template URLs (e.g. ...?q={searchTerms}) into an address bar prefix ending in "=".
        /// </summary>
        private static string NormalizeSearchEngineUrl(string oldUrl, string replacer)
        {
            if (string.IsNullOrWhiteSpace(oldUrl))
            {
                return null;
            }

            // Without a usable placeholder, the stored URL is kept as it is.
            if (string.IsNullOrWhiteSpace(replacer) || !oldUrl.Contains(replacer))
            {
                return oldUrl;
            }

            // For a URL ending in search?q={searchTerms}, this returns the part up to and
            // including "?" plus "q=". Any other query parameters before the placeholder are
            // dropped.
            string bing = "q=" + replacer;
            int bingIndex = oldUrl.IndexOf(bing, StringComparison.OrdinalIgnoreCase);
            if (bingIndex >= 0)
            {
                int qIndex = oldUrl.IndexOf('?');
                if (qIndex >= 0)
                {
                    return oldUrl.Substring(0, qIndex + 1) + "q=";
                }

                // Used when "q=" plus the placeholder occurs but there is no "?"; the result is
                // the text before it plus "q=".
                return oldUrl.Substring(0, bingIndex) + "q=";
            }

            // General case: cut at the placeholder and trim trailing "&", "?" or spaces. For
            // example, find?term={t} becomes find?term=, which already ends in "=".
            int idx = oldUrl.IndexOf(replacer, StringComparison.Ordinal);
            string url = oldUrl.Substring(0, idx).TrimEnd('&', '?', ' ');
            if (!url.EndsWith("="))
            {
                return url + "=";
            }

            return url;
        }
    }
}
