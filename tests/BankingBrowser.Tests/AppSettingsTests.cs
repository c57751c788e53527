/*
 * Runs the settings model through a save and a load. A file saved with the Full purpose is read
 * back through the startup loader with its values intact. A restricted (Trial) build has its
 * limits applied by Save. CopyFrom fills a target with separate lists and keeps the target's own
 * file path.
 */
using System;
using AbCommons.Models.Enums;
using BankingBrowser.Model;
using BankingBrowser.Services;
using Xunit;

namespace BankingBrowser.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void Saved_settings_load_again_as_the_current_format()
        {
            // The purpose is set before anything is saved, because the second test shows that Save
            // writes different values under a restricted purpose.
            TestApp.Use(Purpose.Full);
            // The using declaration disposes the folder when the test ends, so the settings file
            // belongs to this test alone.
            using var folder = new TempFolder();
            var settings = new AppSettings(folder.File("settings.json"))
            {
                StartupUrl = "https://bank.example",
                SiteLoadTimeoutSeconds = 12,
                HasShownGuidedTour = true
            };
            settings.Bookmarks.Add(new Bookmark { Title = "Bank", Url = "https://bank.example", DateAdded = new DateTime(2024, 5, 1) });
            settings.UserWhitelistEntries.Add(new WhitelistEntry { Hostname = "bank.example", Category = "Bank" });
            settings.Save();

            // The file is read through LoadSettingsAtStartup and not AppSettings.Load, so a file
            // written by the current Save must pass the startup path with each value unchanged.
            AppSettings loaded = SettingsMigrationService.LoadSettingsAtStartup(settings.FilePath, TestApp.Info(Purpose.Full));

            Assert.Equal("https://bank.example", loaded.StartupUrl);
            Assert.Equal(12, loaded.SiteLoadTimeoutSeconds);
            Assert.True(loaded.HasShownGuidedTour);
            Assert.Equal("Bank", Assert.Single(loaded.Bookmarks).Title);
            // The Id that the entry holds in memory after Save must match the one read back, so
            // the entry keeps its identity across the round trip and not only its host name.
            Assert.Equal(settings.UserWhitelistEntries[0].Id, Assert.Single(loaded.UserWhitelistEntries).Id);
        }

        [Fact]
        public void Saving_a_restricted_build_applies_its_limits()
        {
            TestApp.Use(Purpose.Trial);
            using var folder = new TempFolder();
            // The value is set to false on purpose, so the assertion can pass only if Save under
            // Trial overrides it.
            var settings = new AppSettings(folder.File("settings.json")) { BankingModeResetsOnStartup = false };

            settings.Save();

            // The result comes from a fresh Load of the file, so the limit has to reach the
            // written JSON and not only the object in memory.
            Assert.True(AppSettings.Load(settings.FilePath).BankingModeResetsOnStartup);
        }

        [Fact]
        public void CopyFrom_copies_the_values_into_new_lists()
        {
            var source = new AppSettings { NewTabUrl = "https://new.example", Language = "fr-FR", LastBankingModeActive = false };
            source.Bookmarks.Add(new Bookmark { Url = "https://a.example" });
            // The target is built with its own path so the last assertion can check that CopyFrom
            // leaves FilePath alone.
            var target = new AppSettings("target.json");

            target.CopyFrom(source);
            // The source list is cleared after the copy. If the target shared that list,
            // Assert.Single would find zero bookmarks instead of one.
            source.Bookmarks.Clear();

            Assert.Equal("https://new.example", target.NewTabUrl);
            Assert.Equal("fr-FR", target.Language);
            Assert.False(target.LastBankingModeActive);
            Assert.Single(target.Bookmarks);
            Assert.Equal("target.json", target.FilePath);
        }
    }
}
