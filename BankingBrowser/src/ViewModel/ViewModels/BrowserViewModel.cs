/*
 * Holds the state and commands of one browser tab, or of a tab that shows an app panel instead of
 * web content. The hosting view feeds navigation, title, history and error callbacks into it. It
 * answers through events such as NavigationRequested and through messages on the hub, so it never
 * drives the web control itself. Address bar input is resolved to an http or https address, or to
 * a search query, before a navigation is requested. While banking mode is active,
 * IsNavigationAllowed filters each navigation. Many display properties are computed on read and
 * refreshed by explicit change notifications after the fields they read change.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLog.Commons.Interfaces;
using BankingBrowser.Helpers;
using BankingBrowser.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using BankingBrowser.Model.Messages;
using BankingBrowser.Services;
using Easy.MessageHub;

namespace BankingBrowser.ViewModel.ViewModels
{
    public sealed class BrowserViewModel : BaseViewModel
    {
        private readonly IMessageHub _messageHub;
        private readonly IWhitelistService _whitelistService;
        private readonly AppSettings _settings;
        private readonly IAbLog _log;
        private readonly INewTabPageService _newTabPageService;
        private readonly IDownloadLocationService _downloadLocationService;
        /// <summary>
        /// Set only by the panel constructor. Its presence makes IsPanel true and switches the
        /// title, initial, security state and globe icon to panel behaviour.
        /// </summary>
        private readonly MainWindowView? _panelViewType;
        /// <summary>
        /// Token returned by the hub when the web-tab constructor subscribes to banking mode
        /// changes. UnsubscribeFromMessages hands it back to end that subscription; the panel
        /// constructor never subscribes.
        /// </summary>
        private readonly Guid _bankingModeSubscription;

        public MainWindowView? PanelViewType => _panelViewType;
        public bool IsPanel => _panelViewType != null;

        private string _currentUrl = "";
        private string _addressBarText = "";
        private string _pageTitle = "";
        private string _addressBarValidationMessage = "";
        private bool _isLoading;
        private bool _canGoBack;
        private bool _canGoForward;
        private double _loadProgress;
        private BankingModeStatus _bankingModeStatus;
        private bool _isSecureConnection;
        private bool _isActiveTab;
        private string _faviconUri = "";
        private ImageSource? _faviconImage;
        private BrowserErrorKind _currentBrowserErrorKind;
        private bool _isBrowserErrorVisible;
        private string _browserErrorTitle = "";
        private string _browserErrorDescription = "";
        private string _browserErrorUrl = "";
        /// <summary>
        /// One-shot flag set by ForceAllowNextNavigation and cleared by the very next
        /// IsNavigationAllowed call, which then skips every banking-mode check for that URL.
        /// </summary>
        private bool _bypassNextNavigationCheck;

        /// <summary>
        /// Identifier supplied when the tab is created for a popup request; null for tabs created
        /// without one.
        /// </summary>
        internal Guid? PopupRequestId { get; }

        /// <summary>
        /// DomainInitial is derived from the URL, so its binding is refreshed whenever the URL
        /// actually changes.
        /// </summary>
        public string CurrentUrl { get => _currentUrl; set { if (SetProperty(ref _currentUrl, value)) InvokePropertyChanged(nameof(DomainInitial)); } }
        /// <summary>
        /// Editing the address bar text removes any earlier invalid-address message.
        /// </summary>
        public string AddressBarText { get => _addressBarText; set { if (SetProperty(ref _addressBarText, value)) ClearAddressBarValidation(); } }
        public string? AddressBarValidationMessage
        {
            get => _addressBarValidationMessage;
            private set { if (SetProperty(ref _addressBarValidationMessage, value)) InvokePropertyChanged(nameof(HasAddressBarValidationError)); }
        }
        public bool HasAddressBarValidationError => !string.IsNullOrEmpty(_addressBarValidationMessage);
        public string PageTitle { get => _pageTitle; set => SetProperty(ref _pageTitle, value); }
        /// <summary>
        /// An empty URL means the tab shows the new tab page. Panel tabs never count as one, even
        /// though their URL stays empty.
        /// </summary>
        public bool IsNewTabPage => !IsPanel && string.IsNullOrEmpty(_currentUrl);
        /// <summary>
        /// Title order: the panel title, then the localized new tab title, then the page title,
        /// then the raw URL while the page has no title. Because this is computed,
        /// NotifyTabDisplayChanged must be raised after the URL or title changes.
        /// </summary>
        public string TabDisplayTitle => IsPanel ? _pageTitle : IsNewTabPage ? GetLocalizedNewTabTitle() : !string.IsNullOrEmpty(_pageTitle) ? _pageTitle : _currentUrl;
        public bool IsLoading { get => _isLoading; set => SetProperty(ref _isLoading, value); }
        public bool CanGoBack { get => _canGoBack; set => SetProperty(ref _canGoBack, value); }
        public bool CanGoForward { get => _canGoForward; set => SetProperty(ref _canGoForward, value); }
        public double LoadProgress { get => _loadProgress; set => SetProperty(ref _loadProgress, value); }
        public bool IsSecureConnection
        {
            get => _isSecureConnection;
            set
            {
                if (SetProperty(ref _isSecureConnection, value))
                {
                    NotifyAddressBarSecurityState();
                }
            }
        }
        /// <summary>
        /// Internal for panels and for the new tab page; otherwise Secure or Insecure from the last
        /// completed navigation. Both IsSecureConnection and OnNavigationCompleted raise its
        /// notification.
        /// </summary>
        public AddressBarSecurityState AddressBarSecurityState
        {
            get
            {
                if (IsPanel || string.IsNullOrEmpty(_currentUrl))
                {
                    return AddressBarSecurityState.Internal;
                }

                return _isSecureConnection ? AddressBarSecurityState.Secure : AddressBarSecurityState.Insecure;
            }
        }
        public bool IsActiveTab { get => _isActiveTab; set => SetProperty(ref _isActiveTab, value); }
        public string FaviconUri { get => _faviconUri; set => SetProperty(ref _faviconUri, value); }
        public ImageSource? FaviconImage
        {
            get => _faviconImage;
            set { if (SetProperty(ref _faviconImage, value)) InvokePropertyChanged(nameof(ShowGlobeIcon)); }
        }
        /// <summary>
        /// The globe placeholder shows for web tabs until a favicon image is set. It is refreshed
        /// from the FaviconImage setter.
        /// </summary>
        public bool ShowGlobeIcon => !IsPanel && FaviconImage == null;

        public string DomainInitial
        {
            get
            {
                if (_panelViewType != null)
                    return GetPanelInitial(_panelViewType.Value);

                if (!string.IsNullOrEmpty(_currentUrl) && Uri.TryCreate(_currentUrl, UriKind.Absolute, out var uri))
                {
                    var host = uri.Host;
                    if (host.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
                        host = host.Substring(4);
                    return host.Length > 0 ? host[0].ToString().ToUpper() : "W";
                }
                return "+";
            }
        }

        public BankingModeStatus BankingModeStatus { get => _bankingModeStatus; set => SetProperty(ref _bankingModeStatus, value); }
        public string DefaultDownloadFolder => GetDefaultDownloadFolder();
        /// <summary>
        /// Each settings read has a default because the panel constructor stores no settings. With
        /// no settings, the timeout is 30 seconds and the other options are off or empty.
        /// </summary>
        public bool AlwaysAskDownloadLocation => _settings?.AlwaysAskDownloadLocation ?? false;
        public bool SiteLoadTimeoutEnabled => _settings?.SiteLoadTimeoutEnabled ?? false;
        public int SiteLoadTimeoutSeconds => _settings?.SiteLoadTimeoutSeconds ?? 30;
        public string CustomBackgroundImagePath => _settings?.CustomBackgroundImagePath ?? "";

        public ICommand NavigateCommand { get; }
        public ICommand GoBackCommand { get; }
        public ICommand GoForwardCommand { get; }
        public ICommand ReloadCommand { get; }
        public ICommand StopCommand { get; }
        public ICommand CloseTabCommand { get; }
        public string BrowserErrorTitle { get => _browserErrorTitle; private set => SetProperty(ref _browserErrorTitle, value); }
        public string BrowserErrorDescription { get => _browserErrorDescription; private set => SetProperty(ref _browserErrorDescription, value); }
        public string BrowserErrorUrl { get => _browserErrorUrl; private set { if (SetProperty(ref _browserErrorUrl, value)) InvokePropertyChanged(nameof(HasBrowserErrorUrl)); } }
        public bool HasBrowserErrorUrl => !string.IsNullOrWhiteSpace(_browserErrorUrl);
        public BrowserErrorKind CurrentBrowserErrorKind { get => _currentBrowserErrorKind; private set => SetProperty(ref _currentBrowserErrorKind, value); }
        public bool IsBrowserErrorVisible { get => _isBrowserErrorVisible; private set => SetProperty(ref _isBrowserErrorVisible, value); }
        internal bool IsHttpFallbackAllowedForCurrentNavigation { get; private set; }

        public event EventHandler<string>? NavigationRequested;
        public event EventHandler? GoBackRequested;
        public event EventHandler? GoForwardRequested;
        public event EventHandler? ReloadRequested;
        public event EventHandler? StopRequested;

        /// <summary>
        /// Web-tab constructor. It wires the commands to events the view handles and subscribes to
        /// banking mode changes so the status follows the app. The hub holds that handler until
        /// UnsubscribeFromMessages runs. The new tab page and download services are optional; the
        /// methods using them return null without them.
        /// </summary>
        public BrowserViewModel(IMessageHub messageHub, IWhitelistService whitelistService, AppSettings settings, IAbLog log, BankingModeStatus initialBankingModeStatus = BankingModeStatus.Inactive, INewTabPageService? newTabPageService = null, IDownloadLocationService? downloadLocationService = null, Guid? popupRequestId = null)
        {
            _messageHub = messageHub;
            _whitelistService = whitelistService;
            _settings = settings;
            _log = log;
            _newTabPageService = newTabPageService;
            _downloadLocationService = downloadLocationService;
            _bankingModeStatus = initialBankingModeStatus;
            PopupRequestId = popupRequestId;

            NavigateCommand = new RelayCommandGeneric<string>(url => Navigate(url));
            // Back and forward can run only while the last OnNavigationStateChanged call reported
            // history in that direction.
            GoBackCommand = new RelayCommand(_ => GoBackRequested?.Invoke(this, EventArgs.Empty), _ => CanGoBack);
            GoForwardCommand = new RelayCommand(_ => GoForwardRequested?.Invoke(this, EventArgs.Empty), _ => CanGoForward);
            ReloadCommand = new RelayCommand(_ => ReloadRequested?.Invoke(this, EventArgs.Empty));
            StopCommand = new RelayCommand(_ => StopRequested?.Invoke(this, EventArgs.Empty));
            CloseTabCommand = new RelayCommand(_ => RequestClose());

            _bankingModeSubscription = _messageHub.Subscribe<BankingModeChanged>(msg =>
            {
                BankingModeStatus = msg.Status;
            });
        }

        /// <summary>
        /// Panel-tab constructor. It stores no services, settings or logger and makes no
        /// subscription. Every command does nothing, and all except Navigate report that they
        /// cannot run.
        /// </summary>
        public BrowserViewModel(IMessageHub messageHub, MainWindowView panelType)
        {
            _messageHub = messageHub;
            _panelViewType = panelType;
            _pageTitle = GetPanelTitle(panelType);

            NavigateCommand = new RelayCommandGeneric<string>(_ => { });
            GoBackCommand = new RelayCommand(_ => { }, _ => false);
            GoForwardCommand = new RelayCommand(_ => { }, _ => false);
            ReloadCommand = new RelayCommand(_ => { }, _ => false);
            StopCommand = new RelayCommand(_ => { }, _ => false);
            CloseTabCommand = new RelayCommand(_ => { }, _ => false);
        }

        public string? GetNewTabPageHtml()
        {
            return _newTabPageService?.BuildNewTabPageHtml(CustomBackgroundImagePath);
        }

        public string? GetFallbackNewTabPageHtml()
        {
            return _newTabPageService?.BuildFallbackNewTabPageHtml();
        }

        /// <summary>
        /// Returns null when no download location service was given; otherwise the service chooses
        /// a path, starting from the default folder.
        /// </summary>
        public string? SelectDownloadPath(string suggestedFileName)
        {
            return _downloadLocationService?.SelectDownloadPath(suggestedFileName, DefaultDownloadFolder);
        }

        /// <summary>
        /// Blank input is ignored without a message. Input that resolves neither to a web address
        /// nor to a search shows the localized validation text and requests nothing. On success the
        /// resolved URL replaces the typed text before the view is asked to load it.
        /// </summary>
        public void Navigate(string input)
        {
            if (string.IsNullOrWhiteSpace(input)) return;

            if (!TryResolveUrl(input, out var url, out var allowHttpFallback))
            {
                IsHttpFallbackAllowedForCurrentNavigation = false;
                _log?.Info($"CMD: Rejected invalid URL input: {input}");
                AddressBarValidationMessage = GetLocalizedInvalidUrlMessage();
                return;
            }

            // True only when https was prefixed to bare input such as "bank.com". Search URLs and
            // input typed with its own scheme leave it false.
            IsHttpFallbackAllowedForCurrentNavigation = allowHttpFallback;
            ClearAddressBarValidation();
            _log?.Info($"CMD: Navigate to: {url}");
            AddressBarText = url;
            NavigationRequested?.Invoke(this, url);
        }

        /// <summary>
        /// Popups count as blocked when no settings are present.
        /// </summary>
        public bool IsPopupBlocked => _settings?.BlockPopups ?? true;

        /// <summary>
        /// A page asking for a new window is not opened here; the request goes over the hub as a
        /// navigation in a new tab.
        /// </summary>
        public void OnNewWindowRequested(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
                return;
            _log?.Info($"CMD: Open link in new tab: {url}");
            _messageHub.Publish(new NavigateToUrl(url, openInNewTab: true));
        }

        internal void OnWebViewPopupRequested(Guid requestId)
        {
            _log?.Info("CMD: Open native web popup in new tab");
            _messageHub.Publish(new OpenWebViewPopup(requestId));
        }

        public void ForceAllowNextNavigation()
        {
            _bypassNextNavigationCheck = true;
        }

        public bool IsNavigationAllowed(string url)
        {
            if (_bypassNextNavigationCheck)
            {
                _bypassNextNavigationCheck = false;
                return true;
            }

            if (BankingModeStatus != BankingModeStatus.Active)
                return true;

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
                return true;
            if (uri.Scheme is "about" or "data" or "blob" or "javascript")
                return true;

            if (uri.Scheme == Uri.UriSchemeHttp)
            {
                var secure = "https://" + uri.Authority + uri.PathAndQuery + uri.Fragment;
                // The https request comes back through this method and is then judged by the
                // whitelist like any other address.
                NavigationRequested?.Invoke(this, secure);
                return false;
            }

            var hostname = WhitelistService.NormalizeHostname(uri.Host);
            var allowed = _whitelistService.IsAllowed(hostname);
            if (!allowed)
                _log?.Info($"Banking Mode blocked: {url}");
            return allowed;
        }

        /// <summary>
        /// Ends the loading state and adopts the reported URL as both the current URL and the
        /// address bar text. The security flag is copied from the callback.
        /// </summary>
        public void OnNavigationCompleted(string url, bool isSuccess, bool isSecure)
        {
            ClearAddressBarValidation();
            CurrentUrl = url;
            AddressBarText = url;
            IsLoading = false;
            LoadProgress = 0;
            IsSecureConnection = isSecure;

            if (string.IsNullOrEmpty(url))
            {
                // Written to the field directly, without a notification, because
                // NotifyTabDisplayChanged below re-raises the computed title anyway.
                _pageTitle = string.Empty;
            }

            NotifyTabDisplayChanged();
            // Raised again because the security state also depends on CurrentUrl, while the
            // IsSecureConnection setter notifies only when the flag itself changes.
            NotifyAddressBarSecurityState();
        }

        public void OnNavigationStarted(string url)
        {
            IsLoading = true;
            AddressBarText = url;
        }

        /// <summary>
        /// The kind must be set first because ApplyBrowserErrorContent reads it to pick the
        /// localized title and description. A null url is stored as empty, which hides the URL
        /// line.
        /// </summary>
        public void ShowBrowserError(BrowserErrorKind kind, string url)
        {
            CurrentBrowserErrorKind = kind;
            ApplyBrowserErrorContent();
            BrowserErrorUrl = url ?? string.Empty;
            IsBrowserErrorVisible = true;
        }

        /// <summary>
        /// Resets the kind to Generic and empties all error text, so nothing from this error shows
        /// with the next one.
        /// </summary>
        public void HideBrowserError()
        {
            IsBrowserErrorVisible = false;
            CurrentBrowserErrorKind = BrowserErrorKind.Generic;
            BrowserErrorTitle = string.Empty;
            BrowserErrorDescription = string.Empty;
            BrowserErrorUrl = string.Empty;
        }

        /// <summary>
        /// Panel titles are fixed at construction and ignore page titles. On the new tab page the
        /// stored title is forced empty, so the tab shows the localized new tab title instead of
        /// what the page reports.
        /// </summary>
        public void OnTitleChanged(string title)
        {
            if (IsPanel)
            {
                return;
            }

            if (!string.IsNullOrEmpty(_currentUrl))
            {
                PageTitle = title ?? "";
            }
            else
            {
                _pageTitle = string.Empty;
            }

            NotifyTabDisplayChanged();
        }

        /// <summary>
        /// Re-reads localized text. The tab title bindings are always refreshed; the error title
        /// and description are refreshed only while an error is shown.
        /// </summary>
        public void RefreshLocalizedStrings()
        {
            NotifyTabDisplayChanged();
            if (IsBrowserErrorVisible)
            {
                ApplyBrowserErrorContent();
            }
        }

        /// <summary>
        /// The configured folder is used only if it is set and still exists on disk; otherwise the
        /// helper supplies the Windows Downloads folder.
        /// </summary>
        private string? GetDefaultDownloadFolder()
        {
            var folder = _settings?.DefaultDownloadFolder;
            if (!string.IsNullOrEmpty(folder) && System.IO.Directory.Exists(folder))
                return folder;

            return Helpers.DownloadHelper.GetWindowsDownloadsFolder(_log);
        }

        private void NotifyTabDisplayChanged()
        {
            InvokePropertyChanged(nameof(IsNewTabPage));
            InvokePropertyChanged(nameof(TabDisplayTitle));
        }

        private void NotifyAddressBarSecurityState()
        {
            InvokePropertyChanged(nameof(AddressBarSecurityState));
        }

        internal static string GetLocalizedNewTabTitle()
        {
            // Looks up the application resource each time, so a resource change is picked up. It
            // falls back to English when there is no application or the key is missing.
            return System.Windows.Application.Current?.TryFindResource("BankingBrowser.TabBar.ContextMenu.NewTab") as string ?? "New Tab";
        }

        public void OnNavigationStateChanged(bool canGoBack, bool canGoForward)
        {
            CanGoBack = canGoBack;
            CanGoForward = canGoForward;
        }

        public void PublishPageNavigated(string url, string title) => _messageHub?.Publish(new PageNavigated(url, title));
        public void RequestClose() => _messageHub?.Publish(new CloseCurrentTab());
        /// <summary>Called when the tab is closed, so the hub no longer keeps it alive.</summary>
        internal void UnsubscribeFromMessages() => _messageHub?.Unsubscribe(_bankingModeSubscription);
        /// <summary>Publishes <see cref="AddUrlToWhitelist"/> unless the whitelist limit is reached.</summary>
        /// <returns><see langword="false"/> if the buy screen was shown instead; <see langword="true"/> when the request was published.</returns>
        public bool TryRequestAddToWhitelistAndNavigate(string url)
        {
            // The limit check is skipped when there is no whitelist service, and the add request
            // is then published regardless.
            if (_whitelistService != null && RestrictedFeatureLimits.IsUserWhitelistLimitReached(_whitelistService))
            {
                _messageHub?.Publish(new ShowBuyScreen());
                return false;
            }

            _messageHub?.Publish(new AddUrlToWhitelist(url));
            return true;
        }

        public void PublishDownloadStarted(string id, string fileName, string url, string destinationPath) => _messageHub?.Publish(new DownloadStarted(id, fileName, url, destinationPath));
        public void PublishDownloadProgress(string id, long received, long total) => _messageHub?.Publish(new DownloadProgressUpdated(id, received, total));
        public void PublishDownloadCompleted(string id, bool success) => _messageHub?.Publish(new DownloadCompleted(id, success));
        /// <summary>
        /// The name is matched case-insensitively against the enum, so "settings" selects Settings.
        /// Names that do not parse publish nothing.
        /// </summary>
        public void PublishNavigateToPanel(string panelName)
        {
            if (Enum.TryParse<MainWindowView>(panelName, true, out var view))
                _messageHub?.Publish(new NavigateToPanel(view));
        }

        /// <summary>
        /// Fixed English titles used for panel tabs; any unlisted view gets "Panel".
        /// </summary>
        public static string GetPanelTitle(MainWindowView panel) => panel switch
        {
            MainWindowView.Settings => "Settings",
            MainWindowView.PasswordGenerator => "Password Generator",
            MainWindowView.BreachCheck => "Breach Check",
            MainWindowView.Favorites => "Favorites",
            MainWindowView.History => "History",
            MainWindowView.Downloads => "Downloads",
            MainWindowView.Whitelist => "Trusted Sites",
            _ => "Panel"
        };

        /// <summary>
        /// The guard keeps an already empty message from being turned into null, which would raise
        /// change notifications for nothing.
        /// </summary>
        private void ClearAddressBarValidation()
        {
            if (!string.IsNullOrEmpty(_addressBarValidationMessage))
            {
                AddressBarValidationMessage = null;
            }
        }

        private static string GetLocalizedInvalidUrlMessage()
        {
            return System.Windows.Application.Current?.TryFindResource("BankingBrowser.AddressBar.InvalidUrl") as string
                ?? "Enter a valid web address (for example, example.com).";
        }

        /// <summary>
        /// Maps the current kind to resource keys and English fallback texts. Generic and any
        /// unlisted kind use the generic texts.
        /// </summary>
        private void ApplyBrowserErrorContent()
        {
            string titleKey;
            string titleFallback;
            string descriptionKey;
            string descriptionFallback;

            switch (CurrentBrowserErrorKind)
            {
                case BrowserErrorKind.Dns:
                    titleKey = "BankingBrowser.BrowserError.DnsTitle";
                    titleFallback = "Website not found";
                    descriptionKey = "BankingBrowser.BrowserError.DnsDescription";
                    descriptionFallback = "Check the web address for typing errors, then try again.";
                    break;
                case BrowserErrorKind.Offline:
                    titleKey = "BankingBrowser.BrowserError.OfflineTitle";
                    titleFallback = "No connection";
                    descriptionKey = "BankingBrowser.BrowserError.OfflineDescription";
                    descriptionFallback = "Check your internet connection, firewall, or proxy settings and try again.";
                    break;
                case BrowserErrorKind.Timeout:
                    titleKey = "BankingBrowser.BrowserError.TimeoutTitle";
                    titleFallback = "The website took too long to respond";
                    descriptionKey = "BankingBrowser.BrowserError.TimeoutDescription";
                    descriptionFallback = "The service may be temporarily unavailable. Please try again.";
                    break;
                case BrowserErrorKind.Certificate:
                    titleKey = "BankingBrowser.BrowserError.CertificateTitle";
                    titleFallback = "The connection is not secure";
                    descriptionKey = "BankingBrowser.BrowserError.CertificateDescription";
                    descriptionFallback = "The website's security certificate could not be verified. For your protection, the page was not opened.";
                    break;
                case BrowserErrorKind.Crash:
                    titleKey = "BankingBrowser.BrowserError.CrashTitle";
                    titleFallback = "This page stopped working";
                    descriptionKey = "BankingBrowser.BrowserError.CrashDescription";
                    descriptionFallback = "The page encountered a problem. Reload it to continue.";
                    break;
                default:
                    titleKey = "BankingBrowser.BrowserError.GenericTitle";
                    titleFallback = "This page could not be reached";
                    descriptionKey = "BankingBrowser.BrowserError.GenericDescription";
                    descriptionFallback = "The website is unavailable right now. Check your connection and try again.";
                    break;
            }

            BrowserErrorTitle = GetResource(titleKey, titleFallback);
            BrowserErrorDescription = GetResource(descriptionKey, descriptionFallback);
        }

        /// <summary>
        /// Both a missing resource and an exception during lookup yield the fallback text.
        /// </summary>
        private static string GetResource(string key, string fallback)
        {
            try
            {
                return System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        private bool TryResolveUrl(string input, out string? url, out bool allowHttpFallback)
        {
            input = input.Trim();

            if (TryResolveDirectWebUrl(input, out url, out allowHttpFallback))
                return true;

            var searchUrl = _settings?.SearchEngineUrl;
            if ((_settings?.UseSearchEngineOnInvalidUrl ?? false) && !string.IsNullOrEmpty(searchUrl))
            {
                url = searchUrl + Uri.EscapeDataString(input);
                allowHttpFallback = false;
                return true;
            }

            url = null;
            allowHttpFallback = false;
            return false;
        }

        /// <summary>
        /// Input that already parses as an absolute http or https URL is used unchanged. Otherwise,
        /// input with no explicit scheme, no space and at least one dot is tried again with an
        /// https prefix. A malformed "http:" or "https:" input is rejected rather than prefixed
        /// into a doubled scheme.
        /// </summary>
        private static bool TryResolveDirectWebUrl(string input, out string? url, out bool inferredHttpsScheme)
        {
            input = input?.Trim() ?? string.Empty;
            inferredHttpsScheme = false;

            if (TryCreateWebUri(input, out _))
            {
                url = input;
                return true;
            }

            var hasExplicitScheme = input.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                || input.StartsWith("https:", StringComparison.OrdinalIgnoreCase);

            if (!hasExplicitScheme && !input.Contains(" ") && input.Contains("."))
            {
                var inferredUrl = "https://" + input;
                if (TryCreateWebUri(inferredUrl, out _))
                {
                    url = inferredUrl;
                    inferredHttpsScheme = true;
                    return true;
                }
            }

            url = null;
            return false;
        }

        /// <summary>
        /// Passes only absolute http or https URIs with a non-blank host of a recognized host name
        /// type. Other schemes, such as file or mailto, fail the scheme test.
        /// </summary>
        private static bool TryCreateWebUri(string value, out Uri? uri)
        {
            if (!Uri.TryCreate(value, UriKind.Absolute, out uri))
                return false;

            return (uri.Scheme.Equals(Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                    || uri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                && !string.IsNullOrWhiteSpace(uri.Host)
                && uri.HostNameType != UriHostNameType.Unknown;
        }

        /// <summary>
        /// Single-character badges for panel tabs, some written as Unicode escapes; any unlisted
        /// view gets the final default symbol.
        /// </summary>
        private static string GetPanelInitial(MainWindowView panel) => panel switch
               {
                   MainWindowView.Settings => "S",
                   MainWindowView.PasswordGenerator => "P",
                   MainWindowView.BreachCheck => "!",
                   MainWindowView.Favorites => "\u2605",
                   MainWindowView.History => "H",
                   MainWindowView.Downloads => "\u2193",
                   MainWindowView.Whitelist => "T",
                   _ => "\u25CF"
               };
    }
}
