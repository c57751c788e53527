/*
 * Checks the static rules of BrowserNavigationPolicy against fixed inputs. It covers which
 * addresses count as internal pages or as disallowed engine pages and when an https address may be
 * retried over http. It also covers how WebView2 error statuses map to error page kinds, when a
 * popup is blocked and when two URLs count as the same page.
 */
using BankingBrowser.Helpers;
using BankingBrowser.Model.Enums;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace BankingBrowser.Tests
{
    public class BrowserNavigationPolicyTests
    {
        /// <summary>
        /// The blank page and a data: URL are internal, while a normal https address is not. An
        /// empty string must give false rather than throw.
        /// </summary>
        [Theory]
        [InlineData("about:blank", true)]
        [InlineData("data:text/html;charset=utf-8;base64,PGh0bWw+", true)]
        [InlineData("https://bank.example/", false)]
        [InlineData("", false)]
        public void The_start_page_is_internal(string url, bool expected)
        {
            Assert.Equal(expected, BrowserNavigationPolicy.IsInternalPage(url));
        }

        [Theory]
        [InlineData("edge://settings", true)]
        [InlineData("CHROME://flags", true)]
        [InlineData("view-source:https://bank.example", true)]
        [InlineData("https://edge.example/", false)]
        [InlineData("about:blank", false)]
        public void The_engine_pages_are_disallowed(string url, bool expected)
        {
            Assert.Equal(expected, BrowserNavigationPolicy.IsDisallowedBrowserUrl(url));
        }

        [Fact]
        public void Https_falls_back_to_http_only_where_that_is_safe()
        {
            // The fallback swaps only the scheme: the path and the query "a?b=1" come through
            // unchanged.
            Assert.True(BrowserNavigationPolicy.TryConvertHttpsToHttp("https://shop.example/a?b=1", out string url));
            Assert.Equal("http://shop.example/a?b=1", url);
            // A non-default port stays as written: 8443 is kept and is not replaced by http's port
            // 80.
            Assert.True(BrowserNavigationPolicy.TryConvertHttpsToHttp("https://shop.example:8443/", out url));
            Assert.Equal("http://shop.example:8443/", url);
            // An address already on http gives false, so the fallback is offered only for https.
            Assert.False(BrowserNavigationPolicy.TryConvertHttpsToHttp("http://shop.example/", out _));

            // An expired certificate and a cancelled navigation forbid the http retry. A reset
            // connection allows it.
            Assert.True(BrowserNavigationPolicy.IsHttpFallbackProhibited(CoreWebView2WebErrorStatus.CertificateExpired));
            Assert.True(BrowserNavigationPolicy.IsHttpFallbackProhibited(CoreWebView2WebErrorStatus.OperationCanceled));
            Assert.False(BrowserNavigationPolicy.IsHttpFallbackProhibited(CoreWebView2WebErrorStatus.ConnectionReset));
        }

        /// <summary>
        /// ConnectionAborted has no kind of its own in this table and is expected to fall back to
        /// Generic.
        /// </summary>
        [Theory]
        [InlineData(CoreWebView2WebErrorStatus.HostNameNotResolved, BrowserErrorKind.Dns)]
        [InlineData(CoreWebView2WebErrorStatus.Disconnected, BrowserErrorKind.Offline)]
        [InlineData(CoreWebView2WebErrorStatus.Timeout, BrowserErrorKind.Timeout)]
        [InlineData(CoreWebView2WebErrorStatus.CertificateIsInvalid, BrowserErrorKind.Certificate)]
        [InlineData(CoreWebView2WebErrorStatus.ConnectionAborted, BrowserErrorKind.Generic)]
        public void Errors_map_to_the_error_page_kinds(CoreWebView2WebErrorStatus status, BrowserErrorKind kind)
        {
            Assert.Equal(kind, BrowserNavigationPolicy.GetBrowserErrorKind(status));
        }

        [Fact]
        public void Popups_and_equivalent_urls()
        {
            // Of the three combinations tried, only (true, false) leads to blocking. A true second
            // argument lets the popup through, and a false first argument never blocks.
            Assert.True(BrowserNavigationPolicy.ShouldBlockPopup(true, false));
            Assert.False(BrowserNavigationPolicy.ShouldBlockPopup(true, true));
            Assert.False(BrowserNavigationPolicy.ShouldBlockPopup(false, false));

            // Host case, the explicit default port 443, a trailing slash after the path and the
            // "#top" fragment are all ignored when comparing.
            Assert.True(BrowserNavigationPolicy.AreEquivalentWebUrls("https://Bank.example/file/#top", "https://bank.example:443/file"));
            // The query does take part in the comparison: a=1 and a=2 make different pages.
            Assert.False(BrowserNavigationPolicy.AreEquivalentWebUrls("https://bank.example/file?a=1", "https://bank.example/file?a=2"));
            // A null address gives false rather than throwing.
            Assert.False(BrowserNavigationPolicy.AreEquivalentWebUrls(null, "https://bank.example/"));
        }
    }
}
