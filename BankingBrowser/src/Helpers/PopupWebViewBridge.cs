using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace BankingBrowser.Helpers
{
    /// <summary>
    /// Hands a page's new-window request to the tab that opens for it: the opener registers the
    /// request with its environment, the new tab builds its WebView2 on that environment and
    /// completes the request with it, or cancels it.
    /// </summary>
    public static class PopupWebViewBridge
    {
        private sealed class PendingRequest
        {
            public CoreWebView2Environment Environment { get; init; }
            public TaskCompletionSource<CoreWebView2?> WebView { get; } =
                new TaskCompletionSource<CoreWebView2?>(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        private static readonly ConcurrentDictionary<Guid, PendingRequest> Requests = new();

        public static Guid Begin(CoreWebView2Environment environment)
        {
            Guid requestId = Guid.NewGuid();
            Requests[requestId] = new PendingRequest { Environment = environment };
            return requestId;
        }

        /// <summary>The new tab's WebView, or null when the request was cancelled or is unknown.</summary>
        public static Task<CoreWebView2?> WaitForWebViewAsync(Guid requestId)
        {
            return Requests.TryGetValue(requestId, out PendingRequest request)
                ? request.WebView.Task
                : Task.FromResult<CoreWebView2?>(null);
        }

        public static CoreWebView2Environment GetEnvironment(Guid requestId)
        {
            return Requests.TryGetValue(requestId, out PendingRequest request) ? request.Environment : null;
        }

        public static void Complete(Guid requestId, CoreWebView2 webView)
        {
            if (Requests.TryGetValue(requestId, out PendingRequest request))
            {
                request.WebView.TrySetResult(webView);
            }
        }

        public static void Cancel(Guid requestId)
        {
            if (Requests.TryGetValue(requestId, out PendingRequest request))
            {
                request.WebView.TrySetResult(null);
            }
        }

        /// <summary>Forgets the request; a waiter still pending gets null.</summary>
        public static void Remove(Guid requestId)
        {
            if (Requests.TryRemove(requestId, out PendingRequest request))
            {
                request.WebView.TrySetResult(null);
            }
        }
    }
}
