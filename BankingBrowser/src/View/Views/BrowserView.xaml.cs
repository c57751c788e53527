/*
 * Hosts a WebView2 browser inside a WPF tab and wires it to a BrowserViewModel: view-model events
 * (navigate, back, forward, reload, stop) drive the CoreWebView2, and runtime events (navigation,
 * title, favicon, source, downloads, popups, context menu, web messages, process failures) are
 * turned back into view-model calls. The control is created lazily once a view model is set and
 * the view is loaded, then configured and sent to the start page, a pending address, or a waiting
 * popup request. Navigation state lives in fields shared by the handlers: the latest navigation ID
 * and URL, a generation-numbered timeout timer, a one-shot HTTPS-to-HTTP fallback, and a
 * navigation ID claimed by a download. Blocked or failed navigations hide the WebView host behind
 * a block page or a view-model error page; retry either renavigates or rebuilds the control after
 * a browser-process exit.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using AbLog.Commons.Interfaces;
using BankingBrowser.Helpers;
using BankingBrowser.Model.Enums;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using MenuItem = System.Windows.Controls.MenuItem;
using Size = System.Windows.Size;
using FocusManager = System.Windows.Input.FocusManager;
using BankingBrowser.ViewModel.ViewModels;

namespace BankingBrowser.View.Views;

/// <summary>
/// Browser view with WebView2 integration.
/// </summary>
public partial class BrowserView : UserControl
{
    #region Private Fields

    /// <summary>
    /// First instance whose CoreWebView2 finished initializing; ClearBrowsingDataAsync uses it as
    /// the handle to the shared profile. It is set once and never replaced by a later instance.
    /// </summary>
    private static BrowserView? _clearingInstance;
    private WebView2? _webView;
    private BrowserViewModel? _viewModel;
    /// <summary>
    /// Becomes true only after EnsureCoreWebView2Async succeeds; RecreateWebView resets it. The
    /// language and DataContext handlers check it before trying NavigateToString.
    /// </summary>
    private bool _isWebViewInitialized;
    /// <summary>
    /// Set when the browser process itself exited. RetryBrowserError then rebuilds the whole
    /// control, because reloading the old CoreWebView2 would not help.
    /// </summary>
    private bool _browserProcessExited;
    /// <summary>
    /// Set by the timeout timer just before it calls Stop. NavigationCompleted then reports a
    /// Timeout error instead of treating the cancel as a user stop, and TryStartHttpFallback
    /// refuses to retry.
    /// </summary>
    private bool _navigationTimedOut;
    /// <summary>
    /// Per-navigation permission for one HTTP retry, copied from the view model in
    /// OnNavigationRequested and cleared on success.
    /// </summary>
    private bool _allowHttpFallback;
    private bool _httpFallbackAttempted;
    /// <summary>
    /// NavigationId of the most recent NavigationStarting. Completions for older IDs are ignored
    /// after a ConnectionAborted delay, and a download can claim this ID.
    /// </summary>
    private ulong _latestNavigationId;
    /// <summary>
    /// Navigation ID that turned into a download. Its ConnectionAborted completion is reported as a
    /// successful stay on the current page rather than as an error.
    /// </summary>
    private ulong? _downloadNavigationId;
    /// <summary>
    /// True from NavigationStarting until the matching completion or a cancel. DownloadStarting
    /// uses it to decide whether a download replaced the pending navigation.
    /// </summary>
    private bool _isNavigationPending;
    private Timer? _navigationTimeoutTimer;
    /// <summary>
    /// Generation counter. Every StartNavigationTimeout increments it, so a timer callback captured
    /// by an earlier attempt sees a mismatch and does nothing.
    /// </summary>
    private int _navigationTimeoutId;
    private string _lastBlockedUrl = "";
    private string _lastFailedUrl = "";
    /// <summary>
    /// Original address typed by the user when an HTTP fallback is allowed. The fallback converts
    /// this URL rather than whatever address the failed attempt ended on.
    /// </summary>
    private string _httpFallbackSourceUrl = "";
    private string _latestNavigationUrl = "";
    /// <summary>
    /// URI chosen by a context-menu Save As command. The next download with a matching URI is
    /// treated as a native Save As and the field is then cleared.
    /// </summary>
    private string _nativeSaveAsDownloadUri = "";

    #endregion

    #region Constructor

    public BrowserView()
    {
        InitializeComponent();

        // The block page's two buttons either trust the blocked address and retry it, or close the
        // tab.
        BlockPageBorder.TrustButton.Click += AddToWhitelistButton_Click;
        BlockPageBorder.CloseTabButton.Click += CloseBlockedTabButton_Click;

        // DataContext and Loaded can arrive in either order. OnDataContextChanged handles both
        // orders so WebView2 is created only after both have happened.
        DataContextChanged += OnDataContextChanged;
        Loaded += OnBrowserViewLoaded;
        Unloaded += OnBrowserViewUnloaded;
    }

    #endregion

    #region Private Methods

    /// <summary>
    /// Returns a localized string resource, or the English fallback if not found.
    /// </summary>
    private static string GetResource(string key, string fallback)
    {
        try
        {
            // TryFindResource returns object; a missing key or a non-string resource both fall
            // back through the as/?? chain.
            return Application.Current?.TryFindResource(key) as string ?? fallback;
        }
        catch
        {
            return fallback;
        }
    }

    /// <summary>
    /// Navigates WebView2 to the new-tab start page via NavigateToString (no network).
    /// </summary>
    private void NavigateToNewTab()
    {
        try
        {
            // The view model builds the start page HTML. NavigateToString renders it without a
            // network request, and BrowserNavigationPolicy.IsInternalPage is what later recognises
            // the result.
            var html = _viewModel?.GetNewTabPageHtml();
            _webView?.CoreWebView2?.NavigateToString(html);
        }
        catch (Exception ex)
        {
            try
            {
                // Second attempt with simpler HTML. Its own failure is swallowed, leaving whatever
                // page was showing, and the first exception is still logged.
                var fallbackHtml = _viewModel?.GetFallbackNewTabPageHtml();
                _webView?.CoreWebView2?.NavigateToString(fallbackHtml);
            }
            catch
            {
            }
            MinoDor.AbstractApplication.Log?.Debug($"[BrowserView] NavigateToString failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Clears all browsing data (cookies, cache, history) for the shared WebView2 profile.
    /// CoreWebView2Profile.ClearBrowsingDataAsync() is profile-scoped, so calling it on any
    /// tab's WebView2 is sufficient to wipe data for all tabs using the same user data folder.
    /// </summary>
    public static async Task ClearBrowsingDataAsync()
    {
        // Copies the static once so a concurrent change cannot swap the instance between the null
        // check and the await. With no initialized tab the call returns without clearing anything.
        var instance = _clearingInstance;
        if (instance?._webView?.CoreWebView2?.Profile == null)
            return;
        try
        {
            await instance._webView.CoreWebView2.Profile.ClearBrowsingDataAsync();
        }
        catch
        {
            // Best effort
        }
    }

    #endregion

    #region Event Handlers

    private void OnBrowserViewLoaded(object sender, RoutedEventArgs e)
    {
        // Language may be null at load time; in that case this tab gets no language updates until
        // it is loaded again.
        if (MinoDor.AbstractApplication.Language != null)
        {
            MinoDor.AbstractApplication.Language.LanguageChanged += OnLanguageChanged;
        }
    }

    private void OnBrowserViewUnloaded(object sender, RoutedEventArgs e)
    {
        if (MinoDor.AbstractApplication.Language != null)
        {
            // Unsubscribing on Unloaded keeps the static language service from holding a reference
            // to a removed tab.
            MinoDor.AbstractApplication.Language.LanguageChanged -= OnLanguageChanged;
        }
    }

    private void OnLanguageChanged(AbLanguage.Model.LanguageMeta newLanguage)
    {
        // Marshals onto the UI thread before touching the view model and WebView2. The start page
        // is rebuilt only when no error page is shown and no URL is loaded, so a real page is
        // never replaced.
        Dispatcher.Invoke(() =>
        {
            _viewModel?.RefreshLocalizedStrings();
            if (_viewModel?.IsBrowserErrorVisible != true
                && _viewModel is not null
                && _isWebViewInitialized
                && string.IsNullOrEmpty(_viewModel.CurrentUrl))
            {
                NavigateToNewTab();
            }
        });
    }

    /// <summary>
    /// Called when DataContext changes; subscribes to ViewModel events once available.
    /// If the ViewModel arrives after Loaded (normal case), initialize WebView2 here.
    /// </summary>
    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // Detaches from the previous view model first, so the old one stops driving this WebView
        // after the swap.
        if (_viewModel is { })
        {
            _viewModel.NavigationRequested -= OnNavigationRequested;
            _viewModel.GoBackRequested -= OnGoBackRequested;
            _viewModel.GoForwardRequested -= OnGoForwardRequested;
            _viewModel.ReloadRequested -= OnReloadRequested;
            _viewModel.StopRequested -= OnStopRequested;
        }

        _viewModel = e.NewValue as BrowserViewModel;

        if (_viewModel is { })
        {
            _viewModel.NavigationRequested += OnNavigationRequested;
            _viewModel.GoBackRequested += OnGoBackRequested;
            _viewModel.GoForwardRequested += OnGoForwardRequested;
            _viewModel.ReloadRequested += OnReloadRequested;
            _viewModel.StopRequested += OnStopRequested;

            // _webView is set before the first await, so a second DataContext or Loaded during
            // initialization does not start another one.
            if (_webView is null)
            {
                // Already loaded: initialize now. Otherwise wait for the one-time Loaded handler,
                // which removes itself on first use.
                if (IsLoaded)
                {
                    InitializeWebViewAsync();
                }
                else
                {
                    Loaded += OnFirstLoaded;
                }
            }
        }
        else if (_isWebViewInitialized)
        {
            // The view model was removed but the control still exists; showing the start page
            // clears the previous tab's content.
            NavigateToNewTab();
        }
    }

    /// <summary>
    /// Fires when the UserControl is loaded for the first time.
    /// Only relevant when DataContext arrived before Loaded.
    /// </summary>
    private void OnFirstLoaded(object sender, RoutedEventArgs e)
    {
        // Unsubscribes first so a later Loaded, for example after re-parenting, does not call into
        // initialization again.
        Loaded -= OnFirstLoaded;
        if (_webView is null)
        {
            InitializeWebViewAsync();
        }
    }

    /// <summary>
    /// Initializes WebView2 control and ensures CoreWebView2 is ready.
    /// Executed only once (its callers start it only while _webView is null).
    /// </summary>
    private async void InitializeWebViewAsync()
    {
        // Read before any await. A non-null ID marks this tab as the target of another tab's
        // window.open, and the bridge supplies the opener's environment.
        var popupRequestId = _viewModel?.PopupRequestId;
        try
        {
            // Assigned synchronously, before the first await, so the _webView null checks in the
            // DataContext and Loaded paths block a second initialization.
            _webView = new WebView2();
            WebViewHost.Child = _webView;

            // A null environment lets EnsureCoreWebView2Async create or reuse the default
            // environment. A popup has to share the opener's environment for the runtime to accept
            // it as NewWindow.
            var popupEnvironment = popupRequestId is { } requestId
                ? PopupWebViewBridge.GetEnvironment(requestId)
                : null;
            await _webView.EnsureCoreWebView2Async(popupEnvironment);
            _isWebViewInitialized = true;

            // Disable Chromium built-in error page ("Hmm, can't reach this page").
            // BrowserView shows its own error UI instead.
            // AreDevToolsEnabled and autofill are disabled for banking security.
            var settings = _webView.CoreWebView2.Settings;
            settings.IsBuiltInErrorPageEnabled = false;
            settings.AreDevToolsEnabled = false; // Banking security: prevent DevTools
            settings.IsPasswordAutosaveEnabled = false;
            settings.IsGeneralAutofillEnabled = false;

            // Only the first tab to finish becomes the shared handle for clearing data, because
            // the profile is shared by all tabs.
            if (_clearingInstance is null)
                _clearingInstance = this;

            // Subscribe to events
            _webView.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            _webView.CoreWebView2.NavigationCompleted += CoreWebView2_NavigationCompleted;
            _webView.CoreWebView2.DocumentTitleChanged += CoreWebView2_DocumentTitleChanged;
            _webView.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            _webView.CoreWebView2.DownloadStarting += CoreWebView2_DownloadStarting;
            _webView.CoreWebView2.SourceChanged += CoreWebView2_SourceChanged;
            _webView.CoreWebView2.ContextMenuRequested += CoreWebView2_ContextMenuRequested;
            // Receive ctrl+click postMessages from the injected script.
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            // Detect native process crashes and present BrowserView's themed error UX.
            _webView.CoreWebView2.ProcessFailed += CoreWebView2_ProcessFailed;
            // NavigationStarting is handled on the WPF wrapper; the CoreWebView2 subscription
            // above points to an empty handler.
            _webView.NavigationStarting += WebView_NavigationStarting;

            try
            {
                // Paired with OnDefaultDownloadDialogOpenChanged, which closes the runtime's own
                // download flyout whenever it opens, since downloads are reported through the view
                // model instead.
                _webView.CoreWebView2.IsDefaultDownloadDialogOpenChanged += OnDefaultDownloadDialogOpenChanged;
            }
            catch
            {
                // Preview/runtime fallback may not expose dialog events.
            }

            // Inject a script that reports ctrl+clicked links via postMessage so they open in a new tab.
            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
                    (function() {
                        document.addEventListener('click', function(e) {
                            if (!e.ctrlKey) return;
                            var link = e.target.closest('a');
                            if (!link) return;
                            var href = link.href;
                            if (!href || href.indexOf('javascript:') === 0) return;
                            e.preventDefault();
                            e.stopPropagation();
                            window.chrome.webview.postMessage(
                                JSON.stringify({ type: 'ctrlClick', url: href }));
                        }, true);
                    })();
                ");

            // Favicon events are optional; without them favicons are still loaded after each
            // successful navigation.
            try
            {
                _webView.CoreWebView2.FaviconChanged += CoreWebView2_FaviconChanged;
            }
            catch
            {
                // Preview runtime may not expose FaviconChanged.
            }

            // Exactly one of three start paths runs: complete a popup handoff, navigate to an
            // address typed during startup, or show the start page.
            if (popupRequestId is { } completedPopupRequestId)
            {
                // Popup tabs hand their CoreWebView2 to the pending new-window request.
                PopupWebViewBridge.Complete(completedPopupRequestId, _webView.CoreWebView2);
            }
            else if (_viewModel is { } && !string.IsNullOrEmpty(_viewModel.AddressBarText))
            {
                // User typed an address before WebView2 finished initializing — navigate now
                TryNavigate(_viewModel.AddressBarText);
            }
            else
            {
                // When the view model is null this still runs, but GetNewTabPageHtml yields null
                // HTML through the null-conditional.
                NavigateToNewTab();
            }
        }
        catch (Exception ex)
        {
            // Cancelling lets the opener's pending WaitForWebViewAsync finish instead of waiting
            // for a CoreWebView2 that will never arrive.
            if (popupRequestId is { } failedPopupRequestId)
            {
                PopupWebViewBridge.Cancel(failedPopupRequestId);
            }
            // Any failure during setup, not only a missing runtime, ends here and replaces the
            // host's content with the message text.
            ShowWebView2NotInstalledMessage(ex.Message);
        }
    }

    /// <summary>
    /// Starts the page-level timeout. Re-invoked on every WebView_NavigationStarting event
    /// (which fires for each HTTPS → HTTP fallback attempt). Increments a generation
    /// counter so any in-flight timer thread can detect that its attempt has been
    /// superseded and skip the stale callback.
    /// </summary>
    private void StartNavigationTimeout()
    {
        // Incremented before the enabled check, so turning the timeout off still invalidates a
        // timer callback that is already queued.
        _navigationTimeoutId++;
        int capturedId = _navigationTimeoutId;

        _navigationTimeoutTimer?.Dispose();
        _navigationTimeoutTimer = null;

        if (_viewModel?.SiteLoadTimeoutEnabled != true)
            return;

        // Clamped to at least one second. For example, SiteLoadTimeoutSeconds 0 gives Max(1000, 0)
        // = 1000 ms, and 30 gives 30000 ms.
        int timeoutMs = Math.Max(1000, _viewModel.SiteLoadTimeoutSeconds * 1000);
        // One-shot System.Threading.Timer (period Infinite). Its callback runs on a thread-pool
        // thread, so all state checks are posted to the dispatcher.
        _navigationTimeoutTimer = new Timer(_ =>
        {
            Dispatcher.InvokeAsync(() =>
            {
                if (_navigationTimeoutId != capturedId)
                    return;

                // Fires only while the view model still reports loading. Stop then ends the
                // navigation with a cancel, which NavigationCompleted reads as a Timeout because
                // of the flag set here.
                if (_viewModel?.IsLoading == true)
                {
                    _navigationTimedOut = true;
                    _webView?.CoreWebView2?.Stop();
                }
            });
        }, null, timeoutMs, Timeout.Infinite);
    }

    private void CancelNavigationTimeout()
    {
        // Only disposes the timer. An already-queued callback is filtered out by the generation
        // check only if StartNavigationTimeout runs again.
        _navigationTimeoutTimer?.Dispose();
        _navigationTimeoutTimer = null;
    }

    private void WebView_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Recorded before any early return so completion matching and download claiming see every
        // navigation, including ones cancelled below.
        _latestNavigationId = e.NavigationId;
        _latestNavigationUrl = e.Uri ?? string.Empty;
        _isNavigationPending = true;
        if (_viewModel is null)
            return;

        // Disallowed schemes are cancelled silently with no block page, and the view model is
        // never told a navigation started.
        if (BrowserNavigationPolicy.IsDisallowedBrowserUrl(e.Uri))
        {
            e.Cancel = true;
            _isNavigationPending = false;
            CancelNavigationTimeout();
            return;
        }

        bool isInternalPage = BrowserNavigationPolicy.IsInternalPage(e.Uri);

        // The internal start page does not reset the timeout flag or call OnNavigationStarted, so
        // it never appears as a user navigation.
        if (!isInternalPage)
        {
            _navigationTimedOut = false;
            _viewModel.OnNavigationStarted(e.Uri);
        }

        if (!_viewModel.IsNavigationAllowed(e.Uri))
        {
            e.Cancel = true;
            _isNavigationPending = false;
            // The block page remembers the URL so the trust button can whitelist it and navigate
            // there again.
            ShowBlockPage(e.Uri);
            CancelNavigationTimeout();
            return;
        }

        // Clears a block page or error page left by an earlier navigation before the new one
        // shows.
        HideBlockPage();
        HideBrowserErrorPage();

        if (!isInternalPage)
        {
            StartNavigationTimeout();
        }
        else
        {
            // Internal pages (new-tab start page) always finish/cancel quickly, but a stale
            // timer could still be ticking from a previous navigation. Cancel it so a
            // lingering timer can't fire while we're just rendering the start page.
            CancelNavigationTimeout();
        }
    }

    private void CoreWebView2_NavigationStarting(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
        // Handled by WebView_NavigationStarting wrapper
    }

    private async void CoreWebView2_NavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (_viewModel is null || _webView is null)
        {
            return;
        }

        ulong navigationId = e.NavigationId;
        bool isSuccess = e.IsSuccess;
        CoreWebView2WebErrorStatus errorStatus = e.WebErrorStatus;

        CancelNavigationTimeout();

        // A ConnectionAborted result may come from a navigation that turned into a download. The
        // 500 ms pause gives a DownloadStarting for the same URL time to claim this ID before the
        // checks below. Timed-out navigations skip this path.
        if (!isSuccess && errorStatus == CoreWebView2WebErrorStatus.ConnectionAborted && !_navigationTimedOut)
        {
            await Task.Delay(500);
            if (_viewModel is null || _webView is null)
            {
                return;
            }

            if (_downloadNavigationId is { } downloadNavigationId && downloadNavigationId == navigationId)
            {
                CompleteDownloadNavigation(navigationId);
                return;
            }

            // A newer navigation started during the pause, so this stale abort is dropped without
            // touching the UI.
            if (_latestNavigationId != navigationId)
            {
                return;
            }
        }

        CompleteNavigationTracking(navigationId);

        // Read from the control's current Source, not from the event. On failure that is the URL
        // that failed; on success it is the final URL after redirects.
        bool isHttps = _webView.Source?.Scheme == "https";
        string actualSource = _webView.Source?.ToString() ?? "";
        string failedUrl = actualSource;

        // Keep the URL bar blank for internal pages until the user navigates to a real URL.
        if (BrowserNavigationPolicy.IsInternalPage(actualSource))
            actualSource = "";

        // A started fallback means another navigation is already underway, so the current failure
        // is neither reported nor shown.
        if (!isSuccess && TryStartHttpFallback(failedUrl, errorStatus))
        {
            _navigationTimedOut = false;
            return;
        }

        // Successful internal pages report an empty URL so the address bar stays blank. Failures
        // always report the real URL.
        string urlToReport = isSuccess ? actualSource : failedUrl;

        _viewModel.OnNavigationCompleted(urlToReport, isSuccess, isHttps);

        _viewModel.OnNavigationStateChanged(
            _webView.CoreWebView2.CanGoBack,
            _webView.CoreWebView2.CanGoForward);

        if (!isSuccess)
        {
            // OperationCanceled without a timeout is a user Stop and shows no error. A
            // timer-triggered Stop also reports OperationCanceled but still shows a Timeout error
            // because of the flag.
            if (_navigationTimedOut || errorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                BrowserErrorKind errorKind = _navigationTimedOut
                    ? BrowserErrorKind.Timeout
                    : BrowserNavigationPolicy.GetBrowserErrorKind(errorStatus);
                ShowBrowserError(failedUrl, errorKind);
            }
            _navigationTimedOut = false;
        }
        else
        {
            _navigationTimedOut = false;

            // Success ends the fallback cycle, so the next navigation starts with no fallback
            // permission until OnNavigationRequested grants one again.
            _allowHttpFallback = false;
            _httpFallbackAttempted = false;
            _httpFallbackSourceUrl = "";

            // Empty actualSource means the start page, which is not published as a visited page.
            if (!string.IsNullOrEmpty(actualSource) && isSuccess)
            {
                string pageTitle = _webView.CoreWebView2?.DocumentTitle ?? actualSource;
                _viewModel.PublishPageNavigated(actualSource, pageTitle);
            }

            LoadFaviconAsync();
        }
    }

    private void CompleteDownloadNavigation(ulong navigationId)
    {
        // The tab stays on the page it showed before the download, so the view model's current URL
        // is reported as the successful result.
        string source = _viewModel?.CurrentUrl ?? string.Empty;
        bool isHttps = Uri.TryCreate(source, UriKind.Absolute, out Uri? absoluteUri)
            && absoluteUri.Scheme.Equals(Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase);

        CompleteNavigationTracking(navigationId);
        _navigationTimedOut = false;
        _allowHttpFallback = false;
        _httpFallbackAttempted = false;
        _httpFallbackSourceUrl = "";
        _viewModel?.OnNavigationCompleted(source, true, isHttps);
        if (_viewModel is not null && _webView?.CoreWebView2 is not null)
        {
            _viewModel.OnNavigationStateChanged(_webView.CoreWebView2.CanGoBack, _webView.CoreWebView2.CanGoForward);
        }
    }

    private void CompleteNavigationTracking(ulong navigationId)
    {
        // Only the latest navigation clears the pending flag. An older completion leaves a newer
        // pending navigation marked as in progress.
        if (_latestNavigationId == navigationId)
        {
            _isNavigationPending = false;
        }

        if (_downloadNavigationId is { } downloadId && downloadId == navigationId)
        {
            _downloadNavigationId = null;
        }
    }

    private bool TryStartHttpFallback(string failedUrl, CoreWebView2WebErrorStatus errorStatus)
    {
        // Prefers the address the user originally asked for; if none was stored, the URL that just
        // failed is used.
        string sourceUrl = !string.IsNullOrWhiteSpace(_httpFallbackSourceUrl)
            ? _httpFallbackSourceUrl
            : failedUrl;

        MinoDor.AbstractApplication.Log?.Debug(
            $"[BrowserView] Navigation failed: status={errorStatus}, " +
            $"fallbackAllowed={_allowHttpFallback}, source={sourceUrl}");

        // Retries at most once per user navigation. Not after a timeout, never in active banking
        // mode, not for error statuses the policy forbids, and only when the source converts from
        // https to http.
        if (!_allowHttpFallback
            || _httpFallbackAttempted
            || _navigationTimedOut
            || _viewModel?.BankingModeStatus == Model.Enums.BankingModeStatus.Active
            || BrowserNavigationPolicy.IsHttpFallbackProhibited(errorStatus)
            || !BrowserNavigationPolicy.TryConvertHttpsToHttp(sourceUrl, out string httpUrl))
        {
            return false;
        }

        // Marked before navigating, so a failure of the HTTP attempt falls through to the normal
        // error display.
        _httpFallbackAttempted = true;
        MinoDor.AbstractApplication.Log?.Debug(
            $"[BrowserView] HTTPS unavailable; trying HTTP redirect path for {new Uri(sourceUrl).Host}.");
        // Returns false if the converted URL is rejected as malformed; TryNavigate has already
        // shown the error in that case.
        return TryNavigate(httpUrl);
    }

    private void CoreWebView2_ProcessFailed(object? sender, CoreWebView2ProcessFailedEventArgs e)
    {
        // Only browser-process exits force a full rebuild on retry. Render-process exit or hang
        // shows the same crash page but retry just renavigates. Other failure kinds are ignored.
        switch (e.ProcessFailedKind)
        {
            case CoreWebView2ProcessFailedKind.BrowserProcessExited:
                _browserProcessExited = true;
                ShowBrowserError(_webView?.Source?.ToString() ?? "", BrowserErrorKind.Crash);
                break;

            case CoreWebView2ProcessFailedKind.RenderProcessExited:
            case CoreWebView2ProcessFailedKind.RenderProcessUnresponsive:
                ShowBrowserError(_webView?.Source?.ToString() ?? "", BrowserErrorKind.Crash);
                break;
        }
    }

    private void CoreWebView2_SourceChanged(object? sender, CoreWebView2SourceChangedEventArgs e)
    {
        if (_viewModel is null || _webView?.Source is null)
            return;

        string url = _webView.Source.ToString();

        // The address bar follows redirects and in-page source changes, except for the internal
        // start page, which keeps the bar as it is.
        if (!BrowserNavigationPolicy.IsInternalPage(url))
        {
            Dispatcher.Invoke(() => _viewModel.AddressBarText = url);
        }
    }

    private void CoreWebView2_DocumentTitleChanged(object? sender, object? e)
    {
        _viewModel?.OnTitleChanged(_webView?.CoreWebView2?.DocumentTitle ?? "");
    }

    private void CoreWebView2_FaviconChanged(object? sender, object? e)
    {
        if (_viewModel is null)
            return;

        try
        {
            // Read before switching threads; the view model gets the URI and then the image bytes
            // are fetched separately.
            string faviconUri = _webView?.CoreWebView2?.FaviconUri ?? "";
            Dispatcher.Invoke(() => _viewModel.FaviconUri = faviconUri);
            LoadFaviconAsync();
        }
        catch
        {
        }
    }

    private async void LoadFaviconAsync()
    {
        if (_viewModel is null || _webView?.CoreWebView2 is null)
            return;

        // Internal pages carry no site favicon, so any previous icon is cleared.
        if (BrowserNavigationPolicy.IsInternalPage(_webView.Source?.ToString() ?? ""))
        {
            await Dispatcher.InvokeAsync(() => _viewModel.FaviconImage = null);
            return;
        }

        try
        {
            // ConfigureAwait(false) moves the rest onto a pool thread. That is why every
            // view-model assignment below goes through the dispatcher.
            using var stream = await _webView.CoreWebView2.GetFaviconAsync(CoreWebView2FaviconImageFormat.Png)
                                                         .ConfigureAwait(false);
            if (stream is null)
            {
                await Dispatcher.InvokeAsync(() => _viewModel.FaviconImage = null);
                return;
            }

            var mem = new MemoryStream();
            await stream.CopyToAsync(mem).ConfigureAwait(false);
            if (mem.Length == 0)
            {
                await Dispatcher.InvokeAsync(() => _viewModel.FaviconImage = null);
                return;
            }

            // Rewound after the copy so BitmapImage reads from the start. OnLoad decodes the whole
            // stream during EndInit, and Freeze makes the bitmap usable on the UI thread although
            // it was built on another thread.
            mem.Position = 0;
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = mem;
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();
            bitmap.Freeze();

            await Dispatcher.InvokeAsync(() => _viewModel.FaviconImage = bitmap);
        }
        catch
        {
            // Any fetch or decode error leaves the tab with no icon rather than a stale one.
            await Dispatcher.InvokeAsync(() => _viewModel.FaviconImage = null);
        }
    }

    /// <summary>
    /// Handles window.open() / target="_blank" requests.
    /// The popup is handed to a new tab whose WebView2 is created on this tab's environment.
    /// </summary>
    private async void CoreWebView2_NewWindowRequested(object? sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        // Disallowed URLs are always swallowed. Otherwise the policy decides from the tab's
        // popup-blocking setting (blocking assumed when there is no view model) and whether the
        // user triggered the request.
        if (BrowserNavigationPolicy.IsDisallowedBrowserUrl(e.Uri) ||
            BrowserNavigationPolicy.ShouldBlockPopup(_viewModel?.IsPopupBlocked ?? true, e.IsUserInitiated))
        {
            e.Handled = true;
            return;
        }

        // The deferral keeps the runtime waiting while another tab is created asynchronously; it
        // is completed in finally on every path.
        var deferral = e.GetDeferral();
        Guid requestId = Guid.Empty;
        try
        {
            requestId = PopupWebViewBridge.Begin(_webView!.CoreWebView2.Environment);
            // The wait task is obtained before the view model is asked for a tab, so a fast
            // Complete or Cancel from the new tab cannot be missed.
            Task<CoreWebView2?> webViewTask = PopupWebViewBridge.WaitForWebViewAsync(requestId);
            _viewModel?.OnWebViewPopupRequested(requestId);
            CoreWebView2? newWindow = await webViewTask;
            // Null means the new tab cancelled (for example its initialization failed), so the
            // popup is suppressed.
            if (newWindow is null)
            {
                e.Handled = true;
                return;
            }

            e.NewWindow = newWindow;
        }
        catch (Exception ex)
        {
            // If the new tab's WebView2 could not be created, suppress the
            // request rather than letting Chromium open a native popup window.
            e.Handled = true;
            MinoDor.AbstractApplication.Log?.Error("Failed to open a web popup in a new tab.", ex);
        }
        finally
        {
            // Guid.Empty means Begin never returned, so there is no bridge entry to remove.
            if (requestId != Guid.Empty)
            {
                PopupWebViewBridge.Remove(requestId);
            }

            deferral.Complete();
        }
    }

    private void CoreWebView2_ContextMenuRequested(object? sender, CoreWebView2ContextMenuRequestedEventArgs e)
    {
        CoreWebView2Deferral? deferral = null;
        bool deferralCompleted = false;
        // Idempotent completion. The menu item click, the menu's Closed event, the empty-menu path
        // and the catch block can all reach it, but the deferral is completed only once.
        void CompleteDeferral()
        {
            if (deferralCompleted)
                return;
            deferralCompleted = true;
            deferral!.Complete();
        }

        try
        {
            _nativeSaveAsDownloadUri = "";
            deferral = e.GetDeferral();
            // Handled replaces the runtime's native menu with a WPF ContextMenu built from the
            // same items.
            e.Handled = true;
            ContextMenu contextMenu = new()
            {
                Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint
            };
            contextMenu.Style = TryFindResource("AppContextMenuStyle") as Style;

            // A separator is only noted when items already exist, and is only added in front of
            // the next kept item. Leading, repeated and trailing separators are therefore dropped.
            bool separatorPending = false;
            foreach (CoreWebView2ContextMenuItem coreItem in e.MenuItems)
            {
                if (coreItem.Kind == CoreWebView2ContextMenuItemKind.Separator)
                {
                    separatorPending = contextMenu.Items.Count > 0;
                    continue;
                }

                string itemName = coreItem.Name ?? string.Empty;
                // The runtime's open-in-new-window item is replaced by an app item that opens the
                // link in a new tab of this browser. It is skipped when the target has no link
                // URI.
                if (itemName.Equals("openLinkInNewWindow", StringComparison.OrdinalIgnoreCase))
                {
                    string? linkUri = e.ContextMenuTarget?.LinkUri;
                    if (string.IsNullOrEmpty(linkUri))
                        continue;

                    AddContextMenuSeparatorIfNeeded(contextMenu, ref separatorPending);
                    MenuItem openLink = CreateAppContextMenuItem(
                        GetResource("BankingBrowser.BrowserView.OpenLinkInNewTab", "Open link in new tab"),
                        true);
                    openLink.Click += (_, args) => _viewModel?.OnNewWindowRequested(linkUri);
                    contextMenu.Items.Add(openLink);
                    continue;
                }

                // Every other item must be on the policy's allow list; anything else is left out.
                if (!BrowserContextMenuPolicy.IsAllowed(itemName))
                    continue;

                AddContextMenuSeparatorIfNeeded(contextMenu, ref separatorPending);
                contextMenu.Items.Add(CreateWebViewContextMenuItem(e, coreItem, CompleteDeferral));
            }

            // With nothing to show, the deferral is completed at once with no command selected.
            if (contextMenu.Items.Count == 0)
            {
                CompleteDeferral();
                return;
            }

            // Closed is deferred to ApplicationIdle so a menu item's Click, which sets
            // SelectedCommandId, runs before the deferral completes.
            contextMenu.Closed += (_, _) => Dispatcher.BeginInvoke(new Action(CompleteDeferral), DispatcherPriority.ApplicationIdle);
            contextMenu.IsOpen = true;
        }
        catch (Exception ex)
        {
            if (deferral is not null && !deferralCompleted)
            {
                deferralCompleted = true;
                deferral.Complete();
            }

            MinoDor.AbstractApplication.Log?.Debug($"[BrowserView] Failed to show application context menu: {ex.Message}");
        }
    }

    private MenuItem CreateWebViewContextMenuItem(
        CoreWebView2ContextMenuRequestedEventArgs eventArgs,
        CoreWebView2ContextMenuItem coreItem,
        Action completeDeferral)
    {
        // The runtime label has its ampersands removed before use. It serves only as a fallback
        // when the policy maps the item to no resource, or the resource is missing.
        MenuItem menuItem = CreateAppContextMenuItem(
            GetLocalizedContextMenuLabel(coreItem.Name, (coreItem.Label ?? string.Empty).Replace("&", string.Empty)),
            coreItem.IsEnabled);

        if (coreItem.Kind is CoreWebView2ContextMenuItemKind.CheckBox or CoreWebView2ContextMenuItemKind.Radio)
        {
            menuItem.IsCheckable = true;
            menuItem.IsChecked = coreItem.IsChecked;
        }

        int commandId = coreItem.CommandId;
        string itemName = coreItem.Name ?? string.Empty;
        // Resolved when the menu is built, while the event args are still readable. Stored on
        // click so the next matching DownloadStarting is recognised as this Save As.
        string? saveUri = BrowserContextMenuPolicy.IsSaveAsCommand(itemName)
            ? TryGetContextMenuSaveUri(eventArgs)
            : null;
        menuItem.Click += (_, _) =>
        {
            try
            {
                if (saveUri is not null)
                {
                    _nativeSaveAsDownloadUri = saveUri;
                }

                // Choosing the command ID tells the runtime which native command to run once the
                // deferral completes.
                eventArgs.SelectedCommandId = commandId;
            }
            catch (COMException ex)
            {
                MinoDor.AbstractApplication.Log?.Debug($"[BrowserView] Context menu command failed: {ex.Message}");
            }
            finally
            {
                completeDeferral?.Invoke();
            }
        };

        return menuItem;
    }

    private static string? TryGetContextMenuSaveUri(CoreWebView2ContextMenuRequestedEventArgs eventArgs)
    {
        try
        {
            CoreWebView2ContextMenuTarget? target = eventArgs.ContextMenuTarget;
            // Prefers the element's source (such as an image), then the link, then the page. An
            // empty string means nothing usable, and IsNativeSaveAsDownload treats empty as no
            // match.
            return target?.SourceUri ?? target?.LinkUri ?? target?.PageUri ?? string.Empty;
        }
        catch (COMException ex)
        {
            MinoDor.AbstractApplication.Log?.Debug($"[BrowserView] Failed to read context menu target URI: {ex.Message}");
            return string.Empty;
        }
    }

    private static string GetLocalizedContextMenuLabel(string itemName, string fallback)
    {
        string? resourceName = BrowserContextMenuPolicy.GetResourceName(itemName);
        // Items the policy does not map keep the fallback label unchanged.
        return resourceName is null ? fallback : GetResource(resourceName, fallback);
    }

    private MenuItem CreateAppContextMenuItem(string header, bool isEnabled)
    {
        return new MenuItem
        {
            Header = header,
            IsEnabled = isEnabled,
            Style = TryFindResource("AppMenuItemStyle") as Style
        };
    }

    private void AddContextMenuSeparatorIfNeeded(ContextMenu contextMenu, ref bool separatorPending)
    {
        // Also returns when the menu is empty, so a pending flag cannot place a separator first.
        if (!separatorPending || contextMenu.Items.Count == 0)
            return;

        Separator separator = new()
        {
            Style = TryFindResource("AppMenuSeparatorStyle") as Style
        };
        contextMenu.Items.Add(separator);
        separatorPending = false;
    }

    /// <summary>
    /// Handles WebMessageReceived from our injected ctrl+click JS.
    /// Expected message format: {"type":"ctrlClick","url":"https://..."}
    /// </summary>
    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            string json = e.TryGetWebMessageAsString();
            if (string.IsNullOrEmpty(json))
                return;

            // Ctrl+click: open URL in a new tab
            if (json.Contains("\"ctrlClick\""))
            {
                int urlKeyIndex = json.IndexOf("\"url\":", StringComparison.Ordinal);
                if (urlKeyIndex < 0)
                    return;
                // "\"url\":" is 6 characters, so the search starts just after the colon and finds
                // the opening quote of the value. Escaped quotes inside the URL would end the
                // value early.
                int urlStart = json.IndexOf('"', urlKeyIndex + 6);
                if (urlStart < 0)
                    return;
                int urlEnd = json.IndexOf('"', urlStart + 1);
                if (urlEnd < 0)
                    return;
                // JSON.stringify may escape slashes as \/, so they are turned back into plain
                // slashes before the URL is used.
                string url = json.Substring(urlStart + 1, urlEnd - urlStart - 1).Replace("\\/", "/");
                if (!string.IsNullOrEmpty(url))
                {
                    Dispatcher.Invoke(() => _viewModel?.OnNewWindowRequested(url));
                }
            }
            // Panel navigation request: deferred so it runs outside the WebView2 message callback.
            else if (json.Contains("\"navigate\""))
            {
                // Panel navigation is only offered by the tab's own start page.
                if (!BrowserNavigationPolicy.IsInternalPage(e.Source))
                    return;
                int panelKeyIndex = json.IndexOf("\"panel\":", StringComparison.Ordinal);
                if (panelKeyIndex < 0)
                    return;
                // "\"panel\":" is 8 characters; the quoted value after it is taken as-is, with no
                // unescaping.
                int panelStart = json.IndexOf('"', panelKeyIndex + 8);
                if (panelStart < 0)
                    return;
                int panelEnd = json.IndexOf('"', panelStart + 1);
                if (panelEnd < 0)
                    return;
                string panel = json.Substring(panelStart + 1, panelEnd - panelStart - 1);
                if (!string.IsNullOrEmpty(panel))
                {
                    // ApplicationIdle runs after the current message dispatch and any pending
                    // Background / Render work has drained.
                    Dispatcher.BeginInvoke(new Action(() => _viewModel?.PublishNavigateToPanel(panel)), DispatcherPriority.ApplicationIdle);
                }
            }
        }
        catch
        {
            // Ignore parse errors
        }
    }

    private void CoreWebView2_DownloadStarting(object? sender, CoreWebView2DownloadStartingEventArgs e)
    {
        CoreWebView2DownloadOperation downloadOperation = e.DownloadOperation;
        // A download whose URI matches the pending navigation has taken that navigation's place.
        // Claiming its ID lets NavigationCompleted report it as a stay on the page instead of an
        // error.
        if (_isNavigationPending && BrowserNavigationPolicy.AreEquivalentWebUrls(_latestNavigationUrl, downloadOperation.Uri))
        {
            _downloadNavigationId = _latestNavigationId;
        }

        // Each download gets a synthetic ID for progress tracking.
        string id = Guid.NewGuid().ToString();
        // Uses the runtime's proposed file name, then the last segment of the URI path, then the
        // literal "download".
        string fileName = Path.GetFileName(downloadOperation.ResultFilePath);
        if (string.IsNullOrEmpty(fileName))
        {
            try { fileName = Path.GetFileName(new Uri(downloadOperation.Uri).LocalPath); }
            catch { /* ignore */ }
        }
        if (string.IsNullOrEmpty(fileName))
            fileName = "download";

        // When the user has explicitly enabled AlwaysAskDownloadLocation, ask for the
        // target path instead of silently saving to the default Downloads folder.
        // Context-menu Save As downloads only suppress the default UI.
        bool nativeSaveAs = IsNativeSaveAsDownload(downloadOperation.Uri);

        // The always-ask setting prompts for a path, except for a native Save As, where the
        // runtime's own dialog already asks.
        if ((_viewModel?.AlwaysAskDownloadLocation ?? false) && !nativeSaveAs)
        {
            PromptForDownloadLocation(e, downloadOperation, id, fileName);
            return;
        }

        if (nativeSaveAs)
        {
            e.Handled = true;
        }
        else
        {
            string? downloadFolder = _viewModel?.DefaultDownloadFolder;
            // With no configured folder the runtime's proposed path is kept.
            if (downloadFolder is not null)
                e.ResultFilePath = Path.Combine(downloadFolder, fileName);

            // Suppress WebView2's default download UI — the target path is already known.
            e.Handled = true;

            // A download opened in a blank tab would leave it empty. At Background priority, after
            // this handler, an empty or about:blank source is replaced with the start page.
            this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, new Action(() =>
            {
                if (_webView?.CoreWebView2 is null)
                    return;

                string currentSource = _webView.CoreWebView2.Source ?? string.Empty;
                if (string.IsNullOrEmpty(currentSource) ||
                    currentSource.Equals("about:blank", StringComparison.OrdinalIgnoreCase))
                {
                    NavigateToNewTab();
                }
            }));
        }

        TrackDownload(downloadOperation, id, fileName, e.ResultFilePath);
    }

    private void PromptForDownloadLocation(CoreWebView2DownloadStartingEventArgs eventArgs,
        CoreWebView2DownloadOperation operation,
        string id,
        string fileName)
    {
        // The deferral holds the download until the dialog on the dispatcher returns. Every path
        // sets a path or cancels before completing it in finally.
        CoreWebView2Deferral deferral = eventArgs.GetDeferral();
        eventArgs.Handled = true;
        this.Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                string? selectedPath = _viewModel?.SelectDownloadPath(fileName);
                // A blank selection (dialog cancelled) cancels the download, and it is then never
                // tracked or published.
                if (!string.IsNullOrWhiteSpace(selectedPath))
                {
                    eventArgs.ResultFilePath = selectedPath;
                    TrackDownload(operation, id, fileName, selectedPath);
                }
                else
                {
                    eventArgs.Cancel = true;
                }
            }
            catch (Exception ex)
            {
                eventArgs.Cancel = true;
                MinoDor.AbstractApplication.Log?.Error("Failed to select a download location.", ex);
            }
            finally
            {
                deferral.Complete();
            }
        }));
    }

    private bool IsNativeSaveAsDownload(string downloadUri)
    {
        if (string.IsNullOrWhiteSpace(_nativeSaveAsDownloadUri))
            return false;

        // Matches exact text case-insensitively, or by the policy's web-URL equivalence. A match
        // consumes the pending URI so only one download is treated as Save As.
        bool isNativeSaveAsDownload =
            string.Equals(_nativeSaveAsDownloadUri, downloadUri, StringComparison.OrdinalIgnoreCase) ||
            BrowserNavigationPolicy.AreEquivalentWebUrls(_nativeSaveAsDownloadUri, downloadUri);
        if (isNativeSaveAsDownload)
            _nativeSaveAsDownloadUri = string.Empty;

        return isNativeSaveAsDownload;
    }

    private void TrackDownload(CoreWebView2DownloadOperation operation, string id, string fileName, string resultFilePath)
    {
        _viewModel?.PublishDownloadStarted(id, fileName, operation.Uri, resultFilePath);

        operation.BytesReceivedChanged += (_, _) =>
        {
            _viewModel?.PublishDownloadProgress(
                id,
                operation.BytesReceived,
                operation.TotalBytesToReceive.HasValue ? (long)operation.TotalBytesToReceive.Value : 0L);
        };

        operation.StateChanged += (_, _) =>
        {
            // Only the end states are published. Completed reports success and Interrupted reports
            // failure; in-progress changes are ignored.
            if (operation.State == CoreWebView2DownloadState.Completed ||
                operation.State == CoreWebView2DownloadState.Interrupted)
            {
                _viewModel?.PublishDownloadCompleted(id, operation.State == CoreWebView2DownloadState.Completed);
            }
        };
    }

    private void AddToWhitelistButton_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(_lastBlockedUrl))
            return;

        // Copied before clearing, because the field is reset once the view model accepts the
        // request.
        string blockedUrl = _lastBlockedUrl;

        // Add to whitelist FIRST so the subsequent Navigate() targets a domain the
        // banking-mode whitelist filter will accept. Otherwise navigation is a no-op and
        // the user is stuck on the block page.
        if (_viewModel?.TryRequestAddToWhitelistAndNavigate(blockedUrl) != true)
            return;

        _lastBlockedUrl = "";
        HideBlockPage();

        if (_viewModel is not null)
        {
            // Called right before navigating so the view model's allow check passes for this one
            // retry of the newly trusted URL.
            _viewModel.ForceAllowNextNavigation();
            TryNavigate(blockedUrl);
        }
    }

    private void CloseBlockedTabButton_Click(object sender, RoutedEventArgs e)
    {
        _viewModel?.RequestClose();
    }

    private void ShowBlockPage(string url)
    {
        // The trust button later reads this URL. The error page is hidden so only the block page
        // is visible.
        _lastBlockedUrl = url;
        _viewModel?.HideBrowserError();
        WebViewHost.Visibility = Visibility.Collapsed;
        BlockPageBorder.Visibility = Visibility.Visible;
        BlockPageBorder.BlockedUrl = url;
    }

    private void HideBlockPage()
    {
        BlockPageBorder.Visibility = Visibility.Collapsed;
        WebViewHost.Visibility = Visibility.Visible;
    }

    private void ShowBrowserError(string url, BrowserErrorKind kind)
    {
        // Saved for RetryBrowserError. Both the WebView host and the block page are hidden so only
        // the view model's error UI shows.
        _lastFailedUrl = url ?? string.Empty;
        BlockPageBorder.Visibility = Visibility.Collapsed;
        WebViewHost.Visibility = Visibility.Collapsed;

        if (_viewModel is not null)
        {
            _viewModel.ShowBrowserError(kind, _lastFailedUrl);
            // The tab title shows the error title and the favicon is cleared, so the tab header
            // matches the error page.
            _viewModel.OnTitleChanged(_viewModel.BrowserErrorTitle);
            _viewModel.FaviconImage = null;
        }
    }

    private void HideBrowserErrorPage()
    {
        _viewModel?.HideBrowserError();
        WebViewHost.Visibility = Visibility.Visible;
    }

    private void RetryBrowserError()
    {
        // After a browser-process exit the old control cannot navigate, so retry rebuilds it, and
        // initialization then shows the start page or the address bar text.
        if (_browserProcessExited)
        {
            RecreateWebView();
            return;
        }

        if (_webView?.CoreWebView2 is null)
            return;

        // Renavigating to the failed URL also covers failures where Reload would repeat a
        // different page.
        if (!string.IsNullOrWhiteSpace(_lastFailedUrl))
        {
            TryNavigate(_lastFailedUrl);
            return;
        }

        _webView.CoreWebView2.Reload();
    }

    private void RecreateWebView()
    {
        try
        {
            _webView?.Dispose();
        }
        catch (Exception ex)
        {
            MinoDor.AbstractApplication.Log?.Debug($"[BrowserView] Failed to dispose crashed WebView2 controller: {ex.Message}");
        }

        // Clearing _webView lets InitializeWebViewAsync build a fresh control; the exit flag is
        // reset so a later retry does not rebuild again.
        WebViewHost.Child = null;
        _webView = null;
        _isWebViewInitialized = false;
        _browserProcessExited = false;
        InitializeWebViewAsync();
    }

    private void ShowWebView2NotInstalledMessage(string details)
    {
        // Replaces the WebView host content with plain text. The text is fixed in English, with
        // the exception message appended.
        WebViewHost.Child = new TextBlock
        {
            Text = "WebView2 Runtime is not installed.\n\n" +
                   "Please download and install the WebView2 Runtime from Microsoft.\n\n" +
                   $"Details: {details}",
            TextWrapping = System.Windows.TextWrapping.Wrap,
            Margin = new Thickness(32),
            FontSize = 14
        };
    }

    /// <summary>
    /// Handles navigation requests from ViewModel.
    /// </summary>
    private void OnNavigationRequested(object? sender, string url)
    {
        if (_viewModel is not null)
        {
            // Clears the old icon at once; the new one arrives after the navigation completes.
            _viewModel.FaviconImage = null;
        }

        if (string.IsNullOrWhiteSpace(url))
        {
            // Show the tab's start page
            NavigateToNewTab();
            return;
        }

        // Fallback permission and source are reset for every user navigation, so a previous
        // attempt's fallback state never carries over.
        _allowHttpFallback = _viewModel?.IsHttpFallbackAllowedForCurrentNavigation == true;
        _httpFallbackAttempted = false;
        _httpFallbackSourceUrl = _allowHttpFallback ? url : "";
        TryNavigate(url);
    }

    /// <summary>
    /// Navigates CoreWebView2. Malformed URLs reported by the runtime are shown in BrowserView's UI.
    /// </summary>
    private bool TryNavigate(string url)
    {
        // Returns false before initialization completes. InitializeWebViewAsync later navigates to
        // the address bar text instead.
        if (_webView?.CoreWebView2 is null)
            return false;

        try
        {
            _webView.CoreWebView2.Navigate(url);
            return true;
        }
        catch (ArgumentException ex)
        {
            MinoDor.AbstractApplication.Log?.Debug($"[BrowserView] Rejected malformed navigation URI: {ex.Message}");
            _viewModel?.OnNavigationCompleted(url ?? string.Empty, false, false);
            ShowBrowserError(url, Model.Enums.BrowserErrorKind.Generic);
            return false;
        }
    }

    private void OnGoBackRequested(object? sender, EventArgs e)
    {
        _webView?.CoreWebView2?.GoBack();
    }

    private void OnGoForwardRequested(object? sender, EventArgs e)
    {
        _webView?.CoreWebView2?.GoForward();
    }

    private void OnReloadRequested(object? sender, EventArgs e)
    {
        // While an error page is shown, reload means retry, which may rebuild the control or
        // renavigate to the failed URL rather than reload the hidden page.
        if (_viewModel?.IsBrowserErrorVisible == true)
        {
            RetryBrowserError();
            return;
        }

        _webView?.CoreWebView2?.Reload();
    }

    private void OnStopRequested(object? sender, EventArgs e)
    {
        _webView?.CoreWebView2?.Stop();
    }

    private void OnDefaultDownloadDialogOpenChanged(object? sender, object e)
    {
        if (_webView?.CoreWebView2?.IsDefaultDownloadDialogOpen != true)
            return;

        // Closing is posted to the dispatcher rather than done inside the runtime's change
        // notification.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            _webView?.CoreWebView2?.CloseDefaultDownloadDialog();
        }));
    }

    private void CloseDefaultDownloadDialogAndRemoveWindow()
    {
        _webView?.CoreWebView2?.CloseDefaultDownloadDialog();
    }

    #endregion

}
