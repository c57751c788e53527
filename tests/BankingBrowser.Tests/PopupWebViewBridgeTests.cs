/*
 * Tests the static popup bridge that pairs a request id with a WebView delivered later. A waiter
 * started after Begin stays pending until Cancel or Remove releases it with null. Ids that are
 * unknown or already removed yield null at once.
 */
using System;
using System.Threading.Tasks;
using BankingBrowser.Helpers;
using Xunit;

namespace BankingBrowser.Tests
{
    public class PopupWebViewBridgeTests
    {
        [Fact]
        public async Task A_cancelled_request_releases_its_waiter_with_no_webview()
        {
            Guid id = PopupWebViewBridge.Begin(null);
            var waiting = PopupWebViewBridge.WaitForWebViewAsync(id);
            Assert.False(waiting.IsCompleted);

            PopupWebViewBridge.Cancel(id);

            Assert.Null(await waiting);
        }

        [Fact]
        public async Task A_removed_or_unknown_request_has_nothing_to_wait_for()
        {
            Guid id = PopupWebViewBridge.Begin(null);
            var waiting = PopupWebViewBridge.WaitForWebViewAsync(id);

            PopupWebViewBridge.Remove(id);

            Assert.Null(await waiting);
            // After removal the id is unknown, so a new wait ends immediately with null.
            Assert.Null(await PopupWebViewBridge.WaitForWebViewAsync(id));
            Assert.Null(PopupWebViewBridge.GetEnvironment(Guid.NewGuid()));
        }
    }
}
