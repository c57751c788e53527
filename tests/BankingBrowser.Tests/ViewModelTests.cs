/*
 * Exercises the browser, favourites and password generator view models through their public
 * members and the message hub, the way the main window would drive them. Each browser test builds
 * a tab whose whitelist has bank.example added as a user entry, and records NavigationRequested to
 * see which URLs the tab would actually load. Full or Trial is set first because banking-mode
 * checks and whitelist limits depend on it.
 */
using System.Collections.Generic;
using System.Linq;
using AbCommons.Models.Enums;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using BankingBrowser.Model.Messages;
using BankingBrowser.Services;
using BankingBrowser.ViewModel.ViewModels;
using Easy.MessageHub;
using Xunit;

namespace BankingBrowser.Tests
{
    public class BrowserViewModelTests
    {
        private readonly MessageHub _hub = new MessageHub();
        private readonly AppSettings _settings = new AppSettings { SearchEngineUrl = "https://search.example/?q=" };

        /// <summary>
        /// The out list fills as navigations are requested, so the caller can assert after calling
        /// Navigate or IsNavigationAllowed.
        /// </summary>
        private BrowserViewModel Create(BankingModeStatus status, out List<string> requested)
        {
            var whitelist = new WhitelistService(_settings, null);
            whitelist.AddUserEntry(new WhitelistEntry { Hostname = "bank.example" });
            var tab = new BrowserViewModel(_hub, whitelist, _settings, null, status);
            var navigations = new List<string>();
            tab.NavigationRequested += (_, url) => navigations.Add(url);
            requested = navigations;
            return tab;
        }

        [Fact]
        public void Typed_text_becomes_an_address_or_a_search()
        {
            TestApp.Use(Purpose.Full);
            var tab = Create(BankingModeStatus.Inactive, out var requested);

            tab.Navigate(" bank.example/login ");
            tab.Navigate("http://shop.example");
            tab.Navigate("savings account & rates");

            Assert.Equal(new[]
            {
                "https://bank.example/login",
                "http://shop.example",
                "https://search.example/?q=savings%20account%20%26%20rates"
            }, requested);
        }

        [Fact]
        public void Banking_mode_allows_trusted_sites_only_and_upgrades_http()
        {
            TestApp.Use(Purpose.Full);
            var tab = Create(BankingModeStatus.Active, out var requested);

            Assert.True(tab.IsNavigationAllowed("https://online.bank.example/"));
            Assert.False(tab.IsNavigationAllowed("https://phish-bank.example/"));
            Assert.True(tab.IsNavigationAllowed("about:blank"));
            // An http URL to a trusted host is refused as it stands, but a navigation to its https
            // form is requested in its place.
            Assert.False(tab.IsNavigationAllowed("http://bank.example/start?x=1"));
            Assert.Equal("https://bank.example/start?x=1", Assert.Single(requested));

            // The override covers exactly one check: the next call with the same untrusted URL is
            // refused again.
            tab.ForceAllowNextNavigation();
            Assert.True(tab.IsNavigationAllowed("https://phish-bank.example/"));
            Assert.False(tab.IsNavigationAllowed("https://phish-bank.example/"));

            // Turning banking mode off through the hub lifts the whitelist check for this tab.
            _hub.Publish(new BankingModeChanged(BankingModeStatus.Inactive));
            Assert.True(tab.IsNavigationAllowed("https://phish-bank.example/"));
        }

        [Fact]
        public void Trusting_a_site_asks_for_the_buy_screen_once_the_restricted_list_is_full()
        {
            TestApp.Use(Purpose.Trial);
            var tab = Create(BankingModeStatus.Active, out _);
            var published = new List<object>();
            _hub.Subscribe<AddUrlToWhitelist>(published.Add);
            _hub.Subscribe<ShowBuyScreen>(published.Add);

            // The first request is accepted and publishes AddUrlToWhitelist; the two entries then
            // added straight to settings fill the trial limit, so the next request is refused and
            // publishes ShowBuyScreen instead.
            Assert.True(tab.TryRequestAddToWhitelistAndNavigate("https://second.example/"));
            _settings.UserWhitelistEntries.Add(new WhitelistEntry { Hostname = "b.example" });
            _settings.UserWhitelistEntries.Add(new WhitelistEntry { Hostname = "c.example" });
            Assert.False(tab.TryRequestAddToWhitelistAndNavigate("https://fourth.example/"));

            Assert.IsType<AddUrlToWhitelist>(published[0]);
            Assert.IsType<ShowBuyScreen>(published[1]);
        }

        [Fact]
        public void Panel_tabs_and_start_page_requests_use_the_panel_names()
        {
            var panels = new List<MainWindowView>();
            _hub.Subscribe<NavigateToPanel>(msg => panels.Add(msg.PanelType));
            // This constructor makes a panel tab, which needs no whitelist or settings.
            var tab = new BrowserViewModel(_hub, MainWindowView.Whitelist);

            tab.PublishNavigateToPanel("passwordgenerator");
            // A name that matches no panel publishes nothing, so only one message arrives.
            tab.PublishNavigateToPanel("Nothing");

            Assert.Equal(new[] { MainWindowView.PasswordGenerator }, panels);
            Assert.True(tab.IsPanel);
            Assert.Equal("Trusted Sites", tab.TabDisplayTitle);
            Assert.Equal(AddressBarSecurityState.Internal, tab.AddressBarSecurityState);
        }
    }

    public class FavoritesViewModelTests
    {
        [Fact]
        public void The_toolbar_star_adds_and_removes_a_favourite_before_the_panel_was_opened()
        {
            var hub = new MessageHub();
            var settings = new AppSettings();
            settings.Bookmarks.Add(new Bookmark { Title = "Stored", Url = "https://stored.example/" });
            var favorites = new FavoritesViewModel(settings, hub, null, new TelemetryService(null));

            // The view model handles these hub messages from the moment it is built, so they
            // change settings before its panel is ever shown.
            hub.Publish(new AddToFavorites("https://bank.example/", "Bank"));
            // URL comparison ignores case, so this second add is a duplicate and the remove below
            // drops the stored bookmark.
            hub.Publish(new AddToFavorites("HTTPS://BANK.example/", "Bank again"));
            hub.Publish(new RemoveFromFavorites("https://STORED.example/"));

            Bookmark added = Assert.Single(settings.Bookmarks);
            // The favicon address is the URL's host root plus /favicon.ico.
            Assert.Equal(("Bank", "https://bank.example/favicon.ico"), (added.Title, added.FaviconUrl));
            Assert.Equal(1, favorites.FavoriteCount);

            hub.Publish(new RemoveFromFavorites("https://bank.example/"));
            Assert.Empty(settings.Bookmarks);
            Assert.Empty(favorites.FilteredBookmarks);
        }
    }

    public class PasswordGeneratorViewModelTests
    {
        [Fact]
        public void The_length_is_kept_between_8_and_64_and_each_change_makes_a_new_password()
        {
            var generator = new PasswordGeneratorViewModel(new PasswordGeneratorService(), new AppSettings(), null, new TelemetryService(null));
            // A new generator starts at 16 characters.
            Assert.Equal(16, generator.GeneratedPassword.Length);

            // Out-of-range lengths are clamped rather than rejected: 5 becomes 8 and 100 becomes
            // 64, each change producing a new password.
            generator.Length = 5;
            Assert.Equal(8, generator.GeneratedPassword.Length);

            generator.Length = 100;
            Assert.Equal(64, generator.GeneratedPassword.Length);
            Assert.Equal(PasswordStrength.VeryStrong, generator.Strength);
        }
    }
}
