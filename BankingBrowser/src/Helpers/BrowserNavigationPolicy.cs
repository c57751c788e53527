using System;
using BankingBrowser.Model.Enums;
using Microsoft.Web.WebView2.Core;

namespace BankingBrowser.Helpers
{
    /// <summary>The rules BrowserView applies to the addresses WebView2 reports.</summary>
    public static class BrowserNavigationPolicy
    {
        /// <summary>The browser engine's own pages and tools, which a banking browser does not open.</summary>
        private static readonly string[] DisallowedSchemes =
        {
            "edge", "chrome", "devtools", "view-source", "chrome-extension", "extension"
        };

        /// <summary>
        /// The tab's own start page: NavigateToString starts a data: document and leaves the
        /// source on about:blank.
        /// </summary>
        public static bool IsInternalPage(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            return url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("data:text/html", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsDisallowedBrowserUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            int colon = url.IndexOf(':');
            if (colon <= 0)
            {
                return false;
            }

            string scheme = url.Substring(0, colon);
            return Array.Exists(DisallowedSchemes, s => s.Equals(scheme, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Errors after which loading the page over plain HTTP would be wrong or useless: a
        /// certificate problem (a downgrade would bypass it), a cancel, an unknown host or no
        /// connection at all.
        /// </summary>
        public static bool IsHttpFallbackProhibited(CoreWebView2WebErrorStatus status)
        {
            return IsCertificateError(status)
                || status == CoreWebView2WebErrorStatus.OperationCanceled
                || status == CoreWebView2WebErrorStatus.HostNameNotResolved
                || status == CoreWebView2WebErrorStatus.Disconnected;
        }

        public static bool TryConvertHttpsToHttp(string url, out string httpUrl)
        {
            httpUrl = null;
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || uri.Scheme != Uri.UriSchemeHttps)
            {
                return false;
            }

            var builder = new UriBuilder(uri) { Scheme = Uri.UriSchemeHttp };
            builder.Port = uri.IsDefaultPort ? -1 : uri.Port;
            httpUrl = builder.Uri.AbsoluteUri;
            return true;
        }

        /// <summary>With popups blocked, only windows the user opened by a click are let through.</summary>
        public static bool ShouldBlockPopup(bool isPopupBlocked, bool isUserInitiated)
        {
            return isPopupBlocked && !isUserInitiated;
        }

        /// <summary>Same web address, ignoring case of scheme and host, a default port, a trailing slash and the fragment.</summary>
        public static bool AreEquivalentWebUrls(string first, string second)
        {
            if (string.IsNullOrWhiteSpace(first) || string.IsNullOrWhiteSpace(second))
            {
                return false;
            }

            if (!Uri.TryCreate(first, UriKind.Absolute, out Uri a) || !Uri.TryCreate(second, UriKind.Absolute, out Uri b))
            {
                return string.Equals(first, second, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(a.Scheme, b.Scheme, StringComparison.OrdinalIgnoreCase)
                && string.Equals(a.Host, b.Host, StringComparison.OrdinalIgnoreCase)
                && a.Port == b.Port
                && string.Equals(a.AbsolutePath.TrimEnd('/'), b.AbsolutePath.TrimEnd('/'), StringComparison.Ordinal)
                && string.Equals(a.Query, b.Query, StringComparison.Ordinal);
        }

        public static BrowserErrorKind GetBrowserErrorKind(CoreWebView2WebErrorStatus status)
        {
            if (IsCertificateError(status))
            {
                return BrowserErrorKind.Certificate;
            }

            switch (status)
            {
                case CoreWebView2WebErrorStatus.HostNameNotResolved:
                    return BrowserErrorKind.Dns;
                case CoreWebView2WebErrorStatus.Disconnected:
                    return BrowserErrorKind.Offline;
                case CoreWebView2WebErrorStatus.Timeout:
                    return BrowserErrorKind.Timeout;
                default:
                    return BrowserErrorKind.Generic;
            }
        }

        private static bool IsCertificateError(CoreWebView2WebErrorStatus status)
        {
            return status == CoreWebView2WebErrorStatus.CertificateCommonNameIsIncorrect
                || status == CoreWebView2WebErrorStatus.CertificateExpired
                || status == CoreWebView2WebErrorStatus.ClientCertificateContainsErrors
                || status == CoreWebView2WebErrorStatus.CertificateRevoked
                || status == CoreWebView2WebErrorStatus.CertificateIsInvalid;
        }
    }
}
