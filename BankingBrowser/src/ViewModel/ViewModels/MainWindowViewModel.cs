/*
 * Runs the main window of a tabbed browser. It keeps the tab list and the active tab, and it
 * handles commands that open, close, duplicate and select tabs. Panel views get one dedicated tab
 * per panel type. Requests from elsewhere arrive as message hub messages subscribed in the
 * constructor, such as navigation, popups, whitelisting from a block page, downloads and panel
 * jumps. State changes go back out over the same hub: banking mode, favorites, whitelist and the
 * buy screen. Derived values like the window title, the favorite star and toast visibility are
 * re-announced through PropertyChanged whenever their sources change, including changes on the
 * active tab. The constructor must set the banking mode and hook Tabs before it opens the startup
 * tab.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.Models;
using AbCommons.ViewModels;
using AbLanguage.Interface;
using AbLanguage.Model;
using AbLog.Commons.Interfaces;
using BankingBrowser.Helpers;
using BankingBrowser.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using BankingBrowser.Model.Messages;
using BankingBrowser.Services;
using Easy.MessageHub;
using System.Diagnostics;

namespace BankingBrowser.ViewModel.ViewModels
{
    public sealed class MainWindowViewModel : BaseViewModel
    {
        private readonly IAbLog? _log;
        private readonly IMessageHub _messageHub;
        private readonly IWhitelistService _whitelistService;
        private readonly ITelemetryService _telemetryService;
        private readonly INewTabPageService _newTabPageService;
        private readonly IDownloadLocationService _downloadLocationService;
        /// <summary>
        /// Settings object handed to every browser tab created here; ToggleBankingMode writes
        /// LastBankingModeActive into it and saves it.
        /// </summary>
        private readonly AppSettings _settings;
        /// <summary>
        /// Hides the download toast 4 seconds after the most recent DownloadStarted; it is stopped
        /// and restarted for each download so the countdown starts over.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _toastTimer;
        /// <summary>
        /// Hides the banking-mode-off toast 5 seconds after it is shown, unless it is dismissed
        /// sooner.
        /// </summary>
        private readonly System.Windows.Threading.DispatcherTimer _bankingModeOffToastTimer;

        public ObservableCollection<BrowserViewModel> Tabs { get; } = new();
        /// <summary>
        /// Defaults to int.MaxValue, which means no tab limit. Setting it raises no notification;
        /// CanAddTab is only re-announced when Tabs changes.
        /// </summary>
        public int MaxTabCount { get; set; } = int.MaxValue;

        public bool CanAddTab
        {
            get => Tabs.Count < MaxTabCount;
        }
        private BrowserViewModel? _activeTab;
        public BrowserViewModel? ActiveTab
        {
            get => _activeTab;
            set
            {
                // Returning early for the same tab keeps it subscribed exactly once and leaves its
                // IsActiveTab flag alone.
                if (value == _activeTab)
                {
                    return;
                }

                // Unsubscribe from old active tab
                if (_activeTab != null)
                {
                    _activeTab.IsActiveTab = false;
                    // Only the active tab is listened to, so title or URL changes in background
                    // tabs never touch WindowTitle or the favorite state.
                    _activeTab.PropertyChanged -= OnActiveTabPropertyChanged;
                }

                if (SetProperty(ref _activeTab, value))
                {
                    // Subscribe to new active tab
                    if (_activeTab != null)
                    {
                        _activeTab.IsActiveTab = true;
                        _activeTab.PropertyChanged += OnActiveTabPropertyChanged;
                    }

                    // All four of these values are read from the active tab, so they must be
                    // re-announced whenever it changes.
                    InvokePropertyChanged(nameof(WindowTitle));
                    InvokePropertyChanged(nameof(IsBrowserViewVisible));
                    InvokePropertyChanged(nameof(CanAddFavorite));
                    InvokePropertyChanged(nameof(IsCurrentPageFavorite));
                }
            }
        }

        public bool IsBrowserViewVisible => ActiveTab?.IsPanel != true;

        public bool CanAddFavorite => !string.IsNullOrEmpty(ActiveTab?.CurrentUrl) && ActiveTab?.IsPanel != true;

        public bool IsCurrentPageFavorite =>
            !string.IsNullOrEmpty(ActiveTab?.CurrentUrl) &&
            _settings.Bookmarks.Exists(b => b.Url.Equals(ActiveTab!.CurrentUrl, StringComparison.OrdinalIgnoreCase));

        private BankingModeStatus _bankingModeStatus;
        public BankingModeStatus BankingModeStatus
        {
            get => _bankingModeStatus;
            set
            {
                // IsBankingModeActive is computed from this status, so it is re-announced only
                // when the status actually changes.
                if (SetProperty(ref _bankingModeStatus, value))
                {
                    InvokePropertyChanged(nameof(IsBankingModeActive));
                }
            }
        }

        public bool IsBankingModeActive => _bankingModeStatus == BankingModeStatus.Active;

        private string? _downloadToastText;
        public string? DownloadToastText
        {
            get => _downloadToastText;
            set
            {
                if (SetProperty(ref _downloadToastText, value))
                {
                    InvokePropertyChanged(nameof(IsDownloadToastVisible));
                }
            }
        }

        /// <summary>
        /// A null or empty toast text means the download toast is hidden, so clearing the text is
        /// how both the timer and the dismiss command close it.
        /// </summary>
        public bool IsDownloadToastVisible => !string.IsNullOrEmpty(_downloadToastText);

        private bool _isBankingModeOffToastVisible;
        public bool IsBankingModeOffToastVisible
        {
            get => _isBankingModeOffToastVisible;
            private set => SetProperty(ref _isBankingModeOffToastVisible, value);
        }

        public bool IsBreachCheckAvailable => RestrictedFeatureLimits.IsBreachCheckAvailable;

        public string WindowTitle
        {
            get
            {
                // The app name comes from the application resources when one is available, with a
                // fixed fallback when there is no application or no such resource.
                string appName = System.Windows.Application.Current?.TryFindResource("BankingBrowser.TabBar.AppName") as string ?? "BankingBrowser";
                // Panel tabs use PageTitle, while browser tabs use TabDisplayTitle. A tab titled
                // "News" produces "News — " followed by the app name, and with no title the result
                // is just the app name.
                string? tabTitle = _activeTab is { IsPanel: true } ? _activeTab.PageTitle : _activeTab?.TabDisplayTitle;
                if (!string.IsNullOrEmpty(tabTitle))
                {
                    return $"{tabTitle} — {appName}";
                }
                return appName;
            }
        }

        public ICommand SelectViewCommand { get; }
        public ICommand ToggleBankingModeCommand { get; }
        public ICommand NewTabCommand { get; }
        public ICommand CloseTabCommand { get; }
        public ICommand DuplicateTabCommand { get; }
        public ICommand CloseOtherTabsCommand { get; }
        public ICommand CloseTabsToRightCommand { get; }
        public ICommand SelectTabCommand { get; }
        public ICommand AddFavoriteCommand { get; }
        public ICommand OpenOskCommand { get; }
        public ICommand DismissToastCommand { get; }
        public ICommand DismissBankingModeOffToastCommand { get; }
        public ICommand GoToSubscriptionSettingsCommand { get; }
        public bool IsLoginEnabled { get; }
        public bool IsSubscriptionStatusVisible => IsLoginEnabled && !App.IsChipVersion;

        public event EventHandler? FocusAddressBarRequested;
        public GuidedTourViewModel GuidedTour { get; }

        public MainWindowViewModel(
            IAbLog? log,
            IMessageHub messageHub,
            IWhitelistService whitelistService,
            ITelemetryService telemetryService,
            INewTabPageService newTabPageService,
            IDownloadLocationService downloadLocationService,
            AppSettings settings,
            GuidedTourViewModel guidedTour,
            ILanguage? language,
            AppInformation? appInformation)
        {
            _log = log;
            _messageHub = messageHub;
            _whitelistService = whitelistService;
            _telemetryService = telemetryService;
            _newTabPageService = newTabPageService;
            _downloadLocationService = downloadLocationService;
            _settings = settings;
            GuidedTour = guidedTour;
            // Login features stay off when no app information is supplied.
            IsLoginEnabled = appInformation?.Features.LoginEnabled ?? false;
            if (language != null)
            {
                language.LanguageChanged += OnLanguageChanged;
            }

            // Assigned to the field rather than the property, so no change notification fires
            // during construction. It must be set before the startup tab is created, because
            // CreateBrowserTab passes this status to each new tab.
            _bankingModeStatus = DetermineInitialBankingMode();

            SelectViewCommand = new RelayCommandGeneric<MainWindowView>(v => OpenPanel(v));
            ToggleBankingModeCommand = new RelayCommand(_ => ToggleBankingMode());
            NewTabCommand = new RelayCommand(_ => OpenNewBrowserTab(), _ => CanAddTab);
            CloseTabCommand = new RelayCommandGeneric<BrowserViewModel>(CloseTab);
            DuplicateTabCommand = new RelayCommandGeneric<BrowserViewModel>(DuplicateTab, CanDuplicateTab);
            CloseOtherTabsCommand = new RelayCommandGeneric<BrowserViewModel>(CloseOtherTabs);
            CloseTabsToRightCommand = new RelayCommandGeneric<BrowserViewModel>(CloseTabsToRight);
            SelectTabCommand = new RelayCommandGeneric<BrowserViewModel>(SelectTab);
            AddFavoriteCommand = new RelayCommand(_ => AddFavorite(), _ => CanAddFavorite);
            OpenOskCommand = new RelayCommand(_ => OpenOsk());
            // These lambdas read _toastTimer when they run, not now, so creating the timers
            // further down is fine.
            DismissToastCommand = new RelayCommand(_ =>
            {
                _toastTimer.Stop();
                DownloadToastText = null;
            });
            DismissBankingModeOffToastCommand = new RelayCommand(_ =>
            {
                HideBankingModeOffToast();
            });
            GoToSubscriptionSettingsCommand = new RelayCommand(_ => GoToSubscriptionSettings());

            _toastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(4)
            };
            _toastTimer.Tick += (_, _) =>
            {
                _toastTimer.Stop();
                DownloadToastText = null;
            };

            _bankingModeOffToastTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromSeconds(5)
            };
            _bankingModeOffToastTimer.Tick += (_, _) =>
            {
                HideBankingModeOffToast();
            };

            // Subscriptions are set up before the startup tab opens, so messages that tab
            // publishes while it loads are already handled.
            SubscribeToMessages();

            // This is hooked before the startup tab is opened, so CanAddTab and the command states
            // reflect that first tab too. A closed tab also leaves the hub.
            Tabs.CollectionChanged += (_, e) =>
            {
                RefreshTabCapacityCommands();
                // Only Remove actions unsubscribe tabs. Each removal done by CloseTab,
                // CloseOtherTabs and CloseTabsToRight arrives here one at a time.
                if (e.Action == NotifyCollectionChangedAction.Remove)
                {
                    foreach (BrowserViewModel closed in e.OldItems!)
                    {
                        closed.UnsubscribeFromMessages();
                    }
                }
            };

            // Default startup: open StartupUrl or new tab page
            string startupUrl = !string.IsNullOrEmpty(_settings.StartupUrl)
                ? _settings.StartupUrl
                : _settings.NewTabUrl;
            OpenNewBrowserTabWithUrl(startupUrl);
        }

        private void SubscribeToMessages()
        {
            _messageHub.Subscribe((Action<BankingModeChanged>)(msg =>
            {
                // When this message comes from ToggleBankingMode itself, the status already
                // matches the new value.
                BankingModeStatus = msg.Status;
            }));

            _messageHub.Subscribe((Action<OpenWebViewPopup>)(msg =>
            {
                // At the tab limit the pending popup is cancelled by its request id instead of
                // being dropped, and no tab is added.
                if (Tabs.Count >= MaxTabCount)
                {
                    PopupWebViewBridge.Cancel(msg.RequestId);
                    return;
                }

                // The request id ties the new tab to the pending popup, so the tab hosts that
                // popup rather than a fresh page.
                var tab = CreateBrowserTab(msg.RequestId);
                Tabs.Add(tab);
                ActiveTab = tab;
            }));

            _messageHub.Subscribe((Action<RemoveFromFavorites>)(_ =>
            {
                // Favorites can be removed elsewhere, so the star state is recomputed from the
                // bookmark list on every removal message, including ones this class publishes.
                InvokePropertyChanged(nameof(IsCurrentPageFavorite));
            }));

            _messageHub.Subscribe((Action<NavigateToUrl>)(msg =>
            {
                if (msg.OpenInNewTab)
                {
                    // An empty browser tab (e.g. a fresh new tab) absorbs the navigation
                    var emptyTab = Tabs.FirstOrDefault(t =>
                        !t.IsPanel &&
                        string.IsNullOrEmpty(t.CurrentUrl) &&
                        string.IsNullOrEmpty(t.AddressBarText));
                    if (emptyTab != null)
                    {
                        ActiveTab = emptyTab;
                        emptyTab.Navigate(msg.Url);
                    }
                    else
                    {
                        // Goes through the tab limit check; at the limit the navigation is
                        // silently dropped.
                        OpenNewBrowserTabWithUrl(msg.Url);
                    }
                    return;
                }

                // Reuse an existing browser tab instead of opening a new one:
                // prefer the active browser tab, otherwise the first browser tab, otherwise a new one.
                var target = Tabs.FirstOrDefault(t => !t.IsPanel && t.IsActiveTab)
                             ?? Tabs.FirstOrDefault(t => !t.IsPanel);
                if (target == null)
                {
                    // No existing browser tab — create one (respects MaxTabCount)
                    if (Tabs.Count >= MaxTabCount)
                        return;
                    target = CreateBrowserTab();
                    Tabs.Add(target);
                }

                ActiveTab = target;
                target.Navigate(msg.Url);
            }));

            _messageHub.Subscribe((Action<AddUrlToWhitelist>)(msg =>
            {
                // A blank URL does nothing: nothing is added, no buy screen appears and nothing is
                // logged.
                if (string.IsNullOrWhiteSpace(msg.Url))
                {
                    return;
                }

                // The limit check runs before the URL is parsed, so at the limit the buy screen
                // appears even for a URL that would be a duplicate.
                if (RestrictedFeatureLimits.IsUserWhitelistLimitReached(_whitelistService))
                {
                    _messageHub.Publish(new ShowBuyScreen());
                    return;
                }

                try
                {
                    string host = WhitelistService.NormalizeHostname(msg.Url);
                    if (string.IsNullOrWhiteSpace(host))
                    {
                        return;
                    }

                    // The entry covers the whole root domain with wildcard subdomains. For
                    // example, host "online.bank.co.uk" becomes "bank.co.uk", is shown as "Bank",
                    // and matches *.bank.co.uk.
                    string rootDomain = ExtractRootDomain(host);

                    if (!_whitelistService.IsDuplicate(rootDomain))
                    {
                        var newEntry = new WhitelistEntry
                        {
                            DisplayName = DeriveDisplayName(rootDomain),
                            Hostname = rootDomain,
                            WildcardSubdomains = true,
                            IsBuiltIn = false,
                            IsEnabled = true,
                            DateAdded = DateTime.Now
                        };
                        _whitelistService.AddUserEntry(newEntry);
                        // WhitelistChanged is published only when an entry was really added; a
                        // duplicate is just logged.
                        _messageHub.Publish(new WhitelistChanged());
                        _log?.Info($"Banking Mode: added *.{rootDomain} to trusted list via block page");
                        _telemetryService.RecordEvent("whitelist", "add", "source=blockPage;wildcard=yes");
                    }
                    else
                    {
                        _log?.Info($"Banking Mode: {rootDomain} already in trusted list");
                    }
                }
                catch (Exception ex)
                {
                    _log?.Error("Failed to add URL to whitelist from block page", ex);
                }
            }));

            _messageHub.Subscribe((Action<CloseCurrentTab>)(_ =>
            {
                // CloseTab ignores null, so this does nothing when no tab is active.
                CloseTab(ActiveTab);
            }));

            _messageHub.Subscribe((Action<NavigateToPanel>)(msg =>
            {
                OpenPanel(msg.PanelType);
            }));

            _messageHub.Subscribe((Action<DownloadStarted>)(msg =>
            {
                // DispatcherTimer and the property notifications belong to the UI thread. Invoke
                // marshals the update there when the message is published from another thread, and
                // it does nothing when there is no application.
                System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                {
                    DownloadToastText = msg.FileName;
                    _toastTimer.Stop();
                    // Stopping before starting resets the countdown, so a second download within 4
                    // seconds gets its own full 4 seconds.
                    _toastTimer.Start();
                });
            }));

            _messageHub.Subscribe((Action<GuidedTourCompleted>)(_ =>
            {
                // After the guided tour, a browser page is brought to the front, even if a panel
                // tab was active during the tour.
                System.Windows.Application.Current?.Dispatcher?.Invoke(EnsureBrowserTabActive);
            }));
        }

        private void EnsureBrowserTabActive()
        {
            // Uses the first browser tab in list order, not the most recently used one; a new tab
            // is opened only when every tab is a panel.
            var browserTab = Tabs.FirstOrDefault(t => !t.IsPanel);
            if (browserTab is not null)
            {
                ActiveTab = browserTab;
                return;
            }

            OpenNewBrowserTab();
        }

        private void OnLanguageChanged(LanguageMeta newLanguage)
        {
            // Propagate the change to every open tab so its localized strings get recomputed.
            System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
            {
                foreach (var tab in Tabs)
                {
                    tab.RefreshLocalizedStrings();
                }
            });
        }

        private void OnActiveTabPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Both title properties feed WindowTitle, since panel tabs use one and browser tabs
            // use the other.
            if (e.PropertyName == nameof(BrowserViewModel.PageTitle) || e.PropertyName == nameof(BrowserViewModel.TabDisplayTitle))
            {
                InvokePropertyChanged(nameof(WindowTitle));
            }
            if (e.PropertyName == nameof(BrowserViewModel.CurrentUrl))
            {
                // Both the add-favorite availability and the star depend on CurrentUrl, so URL
                // changes re-announce both.
                InvokePropertyChanged(nameof(CanAddFavorite));
                InvokePropertyChanged(nameof(IsCurrentPageFavorite));
            }
        }

        private void SelectTab(BrowserViewModel? tab)
        {
            if (tab == null)
            {
                return;
            }
            _log?.Info($"CMD: Select tab: {tab.PageTitle}");
            ActiveTab = tab;
        }

        private void GoToSubscriptionSettings()
        {
            _log?.Info("CMD: Go to subscription settings");
            // The Settings panel tab is opened or selected first, and then the subscription
            // category is selected through the hub.
            OpenPanel(MainWindowView.Settings);
            _messageHub.Publish(new SelectSettingsCategory(SettingsCategory.Subscription));
        }

        private void OpenPanel(MainWindowView panelType)
        {
            _log?.Info($"CMD: Open panel: {panelType}");
            // An unavailable breach check is ignored silently. Other blocked premium panels show
            // the buy screen instead.
            if (panelType == MainWindowView.BreachCheck && !RestrictedFeatureLimits.IsBreachCheckAvailable)
            {
                return;
            }

            if (RestrictedFeatureLimits.IsPremiumPanelBlocked(panelType))
            {
                _messageHub.Publish(new ShowBuyScreen());
                return;
            }

            // Check if a dedicated tab for this panel already exists
            var existing = Tabs.FirstOrDefault(t => t.PanelViewType == panelType);
            if (existing != null)
            {
                ActiveTab = existing;
                return;
            }

            // Create a dedicated tab for this panel
            var panelTab = new BrowserViewModel(_messageHub, panelType);
            Tabs.Add(panelTab);
            ActiveTab = panelTab;
        }

        private void OpenNewBrowserTab()
        {
            _log?.Info("CMD: Open new tab");
            OpenNewBrowserTabWithUrl(_settings.NewTabUrl);
        }

        private void OpenNewBrowserTabWithUrl(string? url)
        {
            // At the tab limit nothing happens and no message is shown. The NewTab command also
            // stays disabled through CanAddTab.
            if (Tabs.Count >= MaxTabCount)
            {
                return;
            }

            var tab = CreateBrowserTab();
            Tabs.Add(tab);
            // The tab is added and activated before navigating, so the view for it exists and is
            // selected when loading begins.
            ActiveTab = tab;

            if (!string.IsNullOrEmpty(url))
            {
                tab.Navigate(url);
            }
            else
            {
                // Empty new tab — focus the address bar for typing
                FocusAddressBarRequested?.Invoke(this, EventArgs.Empty);
            }
        }

        private BrowserViewModel CreateBrowserTab(Guid? popupRequestId = null)
        {
            // Each tab receives the banking mode as it stands right now; later changes reach open
            // tabs through BankingModeChanged messages.
            return new BrowserViewModel(_messageHub, _whitelistService, _settings, _log, _bankingModeStatus, _newTabPageService, _downloadLocationService, popupRequestId);
        }

        private void DuplicateTab(BrowserViewModel? tab)
        {
            if (!CanDuplicateTab(tab))
            {
                return;
            }

            _log?.Info($"CMD: Duplicate tab: {tab!.PageTitle}");
            // Falls back to the address bar text when the tab has not loaded a page. If both are
            // empty, the copy opens blank with address bar focus.
            OpenNewBrowserTabWithUrl(tab.CurrentUrl ?? tab.AddressBarText);
        }

        private bool CanDuplicateTab(BrowserViewModel? tab)
        {
            // Panel tabs cannot be duplicated, because panel types are kept unique. Duplicating
            // also needs room under MaxTabCount.
            return CanAddTab && tab != null && !tab.IsPanel;
        }

        private void RefreshTabCapacityCommands()
        {
            InvokePropertyChanged(nameof(CanAddTab));
            // Asks WPF to query every command's CanExecute again, so NewTab and DuplicateTab
            // update as soon as the tab count changes.
            CommandManager.InvalidateRequerySuggested();
        }

        private void CloseOtherTabs(BrowserViewModel? tab)
        {
            if (tab == null)
            {
                return;
            }

            _log?.Info($"CMD: Close other tabs, keep: {tab.PageTitle}");
            // ToList takes a snapshot first, because removing from Tabs while enumerating it would
            // throw. Each removal unsubscribes that tab through the CollectionChanged handler.
            foreach (var other in Tabs.Where(t => t != tab).ToList())
            {
                Tabs.Remove(other);
            }
            ActiveTab = tab;
        }

        private void CloseTabsToRight(BrowserViewModel? tab)
        {
            if (tab == null)
            {
                return;
            }

            int index = Tabs.IndexOf(tab);
            if (index < 0)
            {
                return;
            }

            _log?.Info($"CMD: Close tabs to right of: {tab.PageTitle}");
            // Removes whatever sits just after the kept tab until it is last. For example, with
            // [A, B, C, D] and B at index 1, C and then D are removed, leaving [A, B].
            while (Tabs.Count > index + 1)
            {
                Tabs.RemoveAt(index + 1);
            }
            ActiveTab = tab;
        }

        private void CloseTab(BrowserViewModel? tab)
        {
            if (tab == null)
            {
                return;
            }

            _log?.Info($"CMD: Close tab: {tab.PageTitle}");
            // The index is read before removal so that the neighbour can be found afterwards.
            int index = Tabs.IndexOf(tab);
            Tabs.Remove(tab);

            if (Tabs.Count == 0)
            {
                // The window never stays without tabs; closing the last one opens a fresh new tab
                // page.
                OpenNewBrowserTab();
            }
            else if (tab == ActiveTab)
            {
                // The active tab was closed: select its neighbour; closing another tab keeps it
                int newIndex = Math.Min(index, Tabs.Count - 1);
                ActiveTab = Tabs[newIndex];
            }
        }

        private void ToggleBankingMode()
        {
            // Anything other than Active counts as off, so toggling from any other status turns
            // banking mode on.
            bool wasActive = BankingModeStatus == BankingModeStatus.Active;
            var newStatus = wasActive ? BankingModeStatus.Inactive : BankingModeStatus.Active;
            _log?.Info($"CMD: Toggle banking mode -> {newStatus}");
            BankingModeStatus = newStatus;
            // The new state is saved right away, so DetermineInitialBankingMode can restore it at
            // next startup unless the reset policy applies.
            _settings.LastBankingModeActive = newStatus == BankingModeStatus.Active;
            _settings.Save();
            // Open tabs learn of the change only through this message, since each tab was given
            // its initial status at creation.
            _messageHub.Publish(new BankingModeChanged(newStatus));
            // The telemetry value is 1 when banking mode turns on and 0 when it turns off.
            _telemetryService.RecordEvent("bankingMode", "toggle", null, newStatus == BankingModeStatus.Active ? 1 : 0);
            // The reminder toast appears only when switching from Active to Inactive, never when
            // turning it on.
            if (newStatus == BankingModeStatus.Inactive && wasActive)
            {
                ShowBankingModeOffToast();
            }
        }

        private void ShowBankingModeOffToast()
        {
            IsBankingModeOffToastVisible = true;
            // Restarting the timer gives a full 5 seconds even if the toast was already visible.
            _bankingModeOffToastTimer.Stop();
            _bankingModeOffToastTimer.Start();
        }

        private void HideBankingModeOffToast()
        {
            _bankingModeOffToastTimer.Stop();
            IsBankingModeOffToastVisible = false;
        }

        private BankingModeStatus DetermineInitialBankingMode()
        {
            // When the startup reset policy applies, banking mode always starts on, whatever state
            // was last saved.
            if (RestrictedFeatureLimits.AppliesBankingModeResetOnStartup(_settings.BankingModeResetsOnStartup))
            {
                return BankingModeStatus.Active;
            }

            if (!_settings.LastBankingModeActive)
            {
                return BankingModeStatus.Inactive;
            }

            return BankingModeStatus.Active;
        }

        private void AddFavorite()
        {
            if (!CanAddFavorite)
            {
                return;
            }

            // CanAddFavorite has just confirmed that both the active tab and its URL are set, so
            // the null-forgiving reads are covered.
            string url = ActiveTab!.CurrentUrl!;
            // With no page title, the URL itself is saved as the bookmark title.
            string title = string.IsNullOrEmpty(ActiveTab.PageTitle) ? url : ActiveTab.PageTitle;

            // The command toggles: a page that is already a favorite is removed, and any other
            // page is added.
            if (IsCurrentPageFavorite)
            {
                _log?.Info($"CMD: Remove from favorites: {url}");
                _telemetryService.RecordEvent("favorites", "remove", "source=toolbar");
                _messageHub.Publish(new RemoveFromFavorites(url));
            }
            else
            {
                _log?.Info($"CMD: Add to favorites: {url}");
                _telemetryService.RecordEvent("favorites", "add", "source=toolbar");
                _messageHub.Publish(new AddToFavorites(url, title));
            }

            // The bookmark list is updated by whoever handles the published message, so the star
            // is re-read here afterwards.
            InvokePropertyChanged(nameof(IsCurrentPageFavorite));
        }

        private static void OpenOsk()
        {
            try
            {
                // Starts the on-screen keyboard by name first. If that throws, the full System32
                // path is tried with shell execute.
                Process.Start("osk.exe");
            }
            catch
            {
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = @"C:\Windows\System32\osk.exe",
                        UseShellExecute = true
                    });
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Derives a display name from a hostname, e.g. "westpac.com.au" → "Westpac"
        /// </summary>
        private static string DeriveDisplayName(string rootDomain)
        {
            // Blank input is returned as it is.
            if (string.IsNullOrWhiteSpace(rootDomain))
                return rootDomain;
            // Take the first label and uppercase the first character
            string firstLabel = rootDomain.Split('.')[0];
            // A first label shorter than two characters keeps the whole domain as the name, so
            // "x.com" stays "x.com".
            return firstLabel.Length >= 2
                ? char.ToUpperInvariant(firstLabel[0]) + firstLabel.Substring(1)
                : rootDomain;
        }

        /// <summary>
        /// Simple heuristic root-domain extraction. For most hosts, takes the last two labels
        /// (e.g. "www.westpac.com.au" → "westpac.com.au"), but recognises the common two-level
        /// public suffixes (.co.uk, .com.au, .co.nz, etc.) and takes three labels in those cases.
        /// </summary>
        private static string ExtractRootDomain(string hostname)
        {
            if (string.IsNullOrWhiteSpace(hostname))
            {
                return hostname;
            }

            var labels = hostname.Split('.');
            // Hosts with one or two labels, such as "localhost" or "example.com", are already
            // treated as root domains.
            if (labels.Length <= 2)
            {
                return hostname;
            }

            string tld = labels[labels.Length - 1];
            string secondLevel = labels[labels.Length - 2];
            if (tld.Length == 2 && secondLevel.Length <= 3)
            {
                return string.Join(".", labels[labels.Length - 3], secondLevel, tld);
            }

            return string.Join(".", labels[labels.Length - 2], tld);
        }

        public void NotifyAppClosing()
        {
            // This only announces shutdown over the hub; any cleanup is left to the subscribers.
            _messageHub.Publish(new AppClosing());
        }
    }
}
