/*
 * Tests the import and startup paths for settings files. AnalyzeImportFile reads a file's Version
 * and SchemaVersion and reports whether it can be analyzed and whether it is in the legacy format.
 * LoadSettingsAtStartup and TryApplyLegacyImport back a legacy file up, map it onto AppSettings
 * and write the result to the settings path. A later load therefore sees the new format.
 */
using System;
using System.IO;
using System.Linq;
using AbCommons.Models.Enums;
using BankingBrowser.Model;
using BankingBrowser.Services;
using Xunit;

namespace BankingBrowser.Tests
{
    public class SettingsMigrationServiceTests
    {
        /// <summary>
        /// Old names such as BlockPopUps, UseConnectionTimeout and the lower-case favorites and
        /// whiteList lists map onto new settings; the search URL carries the placeholder named by
        /// DefaultSearchEngineReplacer.
        /// </summary>
        private const string LegacyJson = @"{
  ""Version"": 8,
  ""Language"": ""de-DE"",
  ""BlockPopUps"": false,
  ""UseConnectionTimeout"": true,
  ""DefaultSearchEngineUrl"": ""https://search.example/results?q={searchTerms}&src=bb"",
  ""DefaultSearchEngineReplacer"": ""{searchTerms}"",
  ""StartupPageUrl"": ""https://start.example"",
  ""favorites"": [
    { ""Name"": ""My bank"", ""Url"": ""https://bank.example/login"", ""CreationDate"": ""31/01/2024 14:25:00"" },
    { ""Name"": ""No address"", ""Url"": """" }
  ],
  ""whiteList"": [
    { ""Title"": """", ""Domain"": ""bank.example"", ""Display"": true },
    { ""Title"": ""Hidden"", ""Domain"": ""hidden.example"", ""Display"": false }
  ]
}";

        /// <summary>
        /// Null content means the file is never written; an array is not an object; and a Version
        /// given as a string counts as missing.
        /// </summary>
        [Theory]
        [InlineData(null, "The settings file could not be found.")]
        [InlineData("", "The settings file is empty.")]
        [InlineData("[1, 2]", "The settings file is not a valid JSON document.")]
        [InlineData("{ \"Version\": \"8\" }", SettingsMigrationService.MissingVersionError)]
        public void Files_that_cannot_be_analyzed_say_why(string content, string error)
        {
            using var folder = new TempFolder();
            string path = folder.File("import.json");
            if (content != null) File.WriteAllText(path, content);

            ImportFileAnalysis analysis = SettingsMigrationService.AnalyzeImportFile(path);

            Assert.False(analysis.IsAnalyzable);
            Assert.Equal(error, analysis.ErrorMessage);
        }

        /// <summary>
        /// Among these cases, a SchemaVersion or a Version of 9 makes a file new-format, while 8.5
        /// stays legacy.
        /// </summary>
        [Theory]
        [InlineData("{ \"Version\": 8.5 }", true, 8.5)]
        [InlineData("{ \"Version\": 8, \"SchemaVersion\": 1 }", false, 8)]
        [InlineData("{ \"Version\": 9 }", false, 9)]
        public void Version_and_schema_decide_whether_a_file_is_legacy(string content, bool legacy, double version)
        {
            using var folder = new TempFolder();
            string path = folder.File("import.json");
            File.WriteAllText(path, content);

            ImportFileAnalysis analysis = SettingsMigrationService.AnalyzeImportFile(path);

            Assert.True(analysis.IsAnalyzable);
            Assert.Equal(legacy, analysis.IsLegacyFormat);
            Assert.Equal(version, analysis.Version);
        }

        [Fact]
        public void At_start_a_legacy_file_is_backed_up_migrated_and_saved()
        {
            TestApp.Use(Purpose.Full);
            using var folder = new TempFolder();
            string path = folder.File("settings.json");
            File.WriteAllText(path, LegacyJson);

            // The original text is kept byte for byte in a LegacySettingsAutoImport_ backup beside
            // the settings file.
            AppSettings settings = SettingsMigrationService.LoadSettingsAtStartup(path, TestApp.Info(Purpose.Full));

            string backup = Directory.GetFiles(folder.Path, "LegacySettingsAutoImport_*.json.bak").Single();
            Assert.Equal(LegacyJson, File.ReadAllText(backup));
            Assert.Equal("de-DE", settings.Language);
            Assert.False(settings.BlockPopups);
            Assert.True(settings.SiteLoadTimeoutEnabled);
            // The search URL is cut at the placeholder, so the "&src=bb" after it is lost too:
            // ".../results?q={searchTerms}&src=bb" becomes ".../results?q=".
            Assert.Equal("https://search.example/results?q=", settings.SearchEngineUrl);
            Assert.Equal("https://start.example", settings.StartupUrl);
            // The favorite with an empty URL is dropped, and 31/01/2024 14:25:00 is read day first
            // as 31 January.
            Bookmark bookmark = Assert.Single(settings.Bookmarks);
            Assert.Equal(("My bank", new DateTime(2024, 1, 31, 14, 25, 0)), (bookmark.Title, bookmark.DateAdded));
            // An empty Title falls back to the domain, and an entry hidden with Display false is
            // still enabled.
            Assert.Equal(new[] { ("bank.example", "bank.example", true), ("Hidden", "hidden.example", true) },
                settings.UserWhitelistEntries.Select(e => (e.DisplayName, e.Hostname, e.IsEnabled)));

            // The second load reads the migrated file: it now has the new-format version, still
            // holds two entries and makes no second backup.
            AppSettings reloaded = SettingsMigrationService.LoadSettingsAtStartup(path, TestApp.Info(Purpose.Full));
            Assert.Equal(SettingsMigrationService.FirstVersionWithNewFormat, reloaded.Version);
            Assert.Equal(2, reloaded.UserWhitelistEntries.Count);
            Assert.Single(Directory.GetFiles(folder.Path, "*.bak"));
        }

        [Fact]
        public void At_start_a_legacy_file_beside_the_missing_settings_is_found()
        {
            TestApp.Use(Purpose.Full);
            using var folder = new TempFolder();
            File.WriteAllText(folder.File("old.mbbs"), LegacyJson);
            string path = folder.File("settings.json");

            // With no settings file present, a legacy .mbbs file in the same folder is migrated
            // and the settings file is created.
            AppSettings settings = SettingsMigrationService.LoadSettingsAtStartup(path, TestApp.Info(Purpose.Full));

            Assert.Equal("de-DE", settings.Language);
            Assert.True(File.Exists(path));
        }

        [Fact]
        public void At_start_a_damaged_settings_file_is_logged_and_defaults_are_used()
        {
            using var folder = new TempFolder();
            string path = folder.File("settings.json");
            // The JSON is cut off mid-object, so parsing fails.
            File.WriteAllText(path, "{ \"Version\": 9, \"BlockPopups\": ");
            string logged = null;

            // The optional callback receives the log message and the exception.
            AppSettings settings = SettingsMigrationService.LoadSettingsAtStartup(
                path, TestApp.Info(Purpose.Full), (message, ex) => logged = message);

            Assert.Equal("Loading settings failed!", logged);
            // Defaults are returned, with BlockPopups on, and FilePath keeps the original path.
            Assert.True(settings.BlockPopups);
            Assert.Equal(path, settings.FilePath);
        }
        [Fact]
        public void An_imported_legacy_file_is_backed_up_and_written_to_the_settings_but_an_unknown_one_is_refused()
        {
            TestApp.Use(Purpose.Full);
            using var folder = new TempFolder();
            string source = folder.File("export.mbbs");
            File.WriteAllText(source, LegacyJson);
            string target = folder.File("settings.json");

            // The import backs up the source as a LegacySettingsImport_ .mbbs.bak file and writes
            // the migrated settings to target, which AppSettings.Load then reads back.
            AppSettings imported = SettingsMigrationService.TryApplyLegacyImport(source, folder.Path, target);

            Assert.Equal(target, imported.FilePath);
            Assert.Equal("de-DE", AppSettings.Load(target).Language);
            Assert.Single(Directory.GetFiles(folder.Path, "LegacySettingsImport_*.mbbs.bak"));

            string unknown = folder.File("other.json");
            File.WriteAllText(unknown, "{ \"Version\": 5, \"Favorites\": [] }");
            Assert.True(SettingsMigrationService.AnalyzeImportFile(unknown).IsLegacyFormat);
            // A file that the analysis calls legacy can still be refused by the import, which then
            // returns null and writes no backup.
            Assert.Null(SettingsMigrationService.TryApplyLegacyImport(unknown, folder.Path, target));
            Assert.Single(Directory.GetFiles(folder.Path, "*.bak"));
        }
    }
}
