/*
 * Tests which builds are restricted and what restriction changes. IsRestricted and ApplyToSettings
 * take the application information as an argument. IsPremiumPanelBlocked and
 * AppliesBankingModeResetOnStartup instead read the current application set by TestApp.Use, so
 * their results depend on the purpose used last.
 */
using System.Collections.Generic;
using System.Linq;
using AbCommons.Models.Enums;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using Xunit;

namespace BankingBrowser.Tests
{
    public class RestrictedFeatureLimitsTests
    {
        [Theory]
        [InlineData(Purpose.Full, false)]
        [InlineData(Purpose.Trial, true)]
        [InlineData(Purpose.Chip, true)]
        [InlineData(Purpose.Store, false)]
        public void Restriction_follows_the_purpose(Purpose purpose, bool restricted)
        {
            // Trial and Chip builds are restricted; Full and Store builds are not.
            Assert.Equal(restricted, RestrictedFeatureLimits.IsRestricted(TestApp.Info(purpose)));
        }

        [Fact]
        public void No_application_information_counts_as_unrestricted()
        {
            Assert.False(RestrictedFeatureLimits.IsRestricted(null));
        }

        [Fact]
        public void Restricted_settings_force_the_banking_mode_reset_and_full_settings_enable_every_entry()
        {
            var settings = new AppSettings { BankingModeResetsOnStartup = false };
            // Five entries, more than a restricted build keeps enabled.
            settings.UserWhitelistEntries.AddRange(Enumerable.Range(0, 5)
                .Select(i => new WhitelistEntry { Hostname = $"h{i}.com" }));

            // ApplyToSettings returns true when it changed something: here it forces the startup
            // reset and leaves only the first three of the five entries enabled.
            Assert.True(RestrictedFeatureLimits.ApplyToSettings(settings, TestApp.Info(Purpose.Trial)));
            Assert.True(settings.BankingModeResetsOnStartup);
            Assert.Equal(new[] { true, true, true, false, false }, settings.UserWhitelistEntries.Select(e => e.IsEnabled));

            // A full build enables every entry again, which counts as a change.
            Assert.True(RestrictedFeatureLimits.ApplyToSettings(settings, TestApp.Info(Purpose.Full)));
            Assert.All(settings.UserWhitelistEntries, e => Assert.True(e.IsEnabled));
            // A second pass finds nothing to change and returns false.
            Assert.False(RestrictedFeatureLimits.ApplyToSettings(settings, TestApp.Info(Purpose.Full)));
        }

        [Fact]
        public void Premium_panels_are_blocked_only_in_restricted_builds()
        {
            TestApp.Use(Purpose.Trial);
            Assert.True(RestrictedFeatureLimits.IsPremiumPanelBlocked(MainWindowView.PasswordGenerator));
            Assert.False(RestrictedFeatureLimits.IsPremiumPanelBlocked(MainWindowView.Favorites));
            // In a restricted build the reset applies even when the setting passed in is false.
            Assert.True(RestrictedFeatureLimits.AppliesBankingModeResetOnStartup(false));

            TestApp.Use(Purpose.Full);
            Assert.False(RestrictedFeatureLimits.IsPremiumPanelBlocked(MainWindowView.PasswordGenerator));
            Assert.False(RestrictedFeatureLimits.AppliesBankingModeResetOnStartup(false));
        }
    }
}
