/*
 * Tests how the whitelist matches hostnames: exact and subdomain matches, case and
 * internationalised forms, removal, built-in bank entries and the trial limit on enabled user
 * entries. Most tests set the Full purpose first, because in a Trial build only the oldest user
 * entries stay enabled and the rest stop matching.
 */
using System;
using System.Linq;
using AbCommons.Models.Enums;
using BankingBrowser.Model;
using BankingBrowser.Services;
using Xunit;

namespace BankingBrowser.Tests
{
    public class WhitelistServiceTests
    {
        private static WhitelistService Create(AppSettings settings) => new WhitelistService(settings, null);

        /// <summary>
        /// daysAgo back-dates DateAdded so a test can set the age order independently of the order
        /// in which entries are added.
        /// </summary>
        private static WhitelistEntry Entry(string host, int daysAgo = 0) =>
            new WhitelistEntry { Hostname = host, DisplayName = host, DateAdded = DateTime.Now.AddDays(-daysAgo) };

        [Fact]
        public void Matches_the_host_and_its_subdomains_but_not_a_longer_name()
        {
            TestApp.Use(Purpose.Full);
            var service = Create(new AppSettings());
            service.AddUserEntry(Entry("bank.com"));

            Assert.True(service.IsAllowed("bank.com"));
            Assert.True(service.IsAllowed("LOGIN.Bank.com"));
            // Matching works on label boundaries: a name that only ends with the host text, or
            // carries it in front of another domain, is refused.
            Assert.False(service.IsAllowed("xbank.com"));
            Assert.False(service.IsAllowed("bank.com.evil.net"));
            // Empty input matches nothing.
            Assert.False(service.IsAllowed(""));
        }

        [Fact]
        public void Removed_entries_stop_matching()
        {
            TestApp.Use(Purpose.Full);
            var service = Create(new AppSettings());
            var entry = Entry("bank.com");
            service.AddUserEntry(entry);

            service.RemoveUserEntry(entry.Id);

            Assert.False(service.IsAllowed("bank.com"));
            Assert.False(service.IsDuplicate("bank.com"));
            Assert.Equal(0, service.UserEntryCount);
        }

        [Fact]
        public void Unicode_and_punycode_names_are_the_same_host()
        {
            TestApp.Use(Purpose.Full);
            var service = Create(new AppSettings());
            // A full URL is accepted and reduced to its host, which is stored in the ASCII
            // punycode form, so the Unicode and encoded spellings match each other.
            service.AddUserEntry(Entry("https://bänk.de/login"));

            Assert.Equal("xn--bnk-qla.de", service.GetAllEntries().Single(e => !e.IsBuiltIn).Hostname);
            Assert.True(service.IsAllowed("xn--bnk-qla.de"));
            Assert.True(service.IsAllowed("online.bänk.de"));
            Assert.True(service.IsDuplicate("BÄNK.de"));
        }

        [Fact]
        public void Built_in_banks_are_allowed_and_enabled()
        {
            TestApp.Use(Purpose.Full);
            var service = Create(new AppSettings());
            var builtIn = service.GetAllEntries().Where(e => e.IsBuiltIn).ToList();

            Assert.NotEmpty(builtIn);
            Assert.All(builtIn, e => Assert.True(e.IsEnabled));
            // Subdomains of a built-in host match just as they do for user entries.
            Assert.True(service.IsAllowed("banking." + builtIn[0].Hostname));
        }

        [Fact]
        public void Restricted_build_keeps_only_the_three_oldest_user_entries_enabled()
        {
            TestApp.Use(Purpose.Trial);
            // The settings get a real file here so the last assertion can reload what was saved.
            using var folder = new TempFolder();
            var settings = new AppSettings(folder.File("settings.json"));
            var service = Create(settings);
            service.AddUserEntry(Entry("a.com", 5));
            service.AddUserEntry(Entry("b.com", 4));
            service.AddUserEntry(Entry("c.com", 3));
            service.AddUserEntry(Entry("newest.com", 0));
            // Added last but dated nine days ago, oldest.com stays enabled: the three enabled
            // entries are oldest, a and b, chosen by DateAdded rather than insertion order.
            service.AddUserEntry(Entry("oldest.com", 9));

            Assert.Equal(3, service.EnabledUserEntryCount);
            Assert.True(service.IsAllowed("oldest.com"));
            Assert.True(service.IsAllowed("a.com"));
            Assert.False(service.IsAllowed("c.com"));
            Assert.False(service.IsAllowed("newest.com"));
            // A disabled entry is still reported as a duplicate even though it no longer matches.
            Assert.True(service.IsDuplicate("NEWEST.com"));
            Assert.True(RestrictedFeatureLimits.IsUserWhitelistLimitReached(service));

            // Reloading from the file shows that the disabled state was saved as well.
            var saved = AppSettings.Load(settings.FilePath);
            Assert.Equal(3, saved.UserWhitelistEntries.Count(e => e.IsEnabled));
        }
        /// <summary>
        /// A static check on a single URL and host, needing no service instance or purpose.
        /// </summary>
        [Theory]
        [InlineData("https://online.bank.com/login", "bank.com", true)]
        [InlineData("bank.com/start", "BANK.com", true)]
        [InlineData("https://xbank.com/", "bank.com", false)]
        [InlineData("not a url", "bank.com", false)]
        public void A_url_belongs_to_a_host_and_its_subdomains(string url, string host, bool expected)
        {
            Assert.Equal(expected, WhitelistService.IsUrlOnHostname(url, host));
        }
    }
}
