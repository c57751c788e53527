/*
 * Checks the HTML that the new-tab page service builds: one tile per panel, each posting a
 * navigate message to the host, and an optional background image embedded as a data URL.
 */
using System;
using System.IO;
using BankingBrowser.Services;
using Xunit;

namespace BankingBrowser.Tests
{
    public class NewTabPageServiceTests
    {
        private readonly NewTabPageService _service = new NewTabPageService();

        [Fact]
        public void The_start_page_offers_a_tile_per_panel()
        {
            // An empty path means no background, so no url( appears anywhere.
            string html = _service.BuildNewTabPageHtml("");

            foreach (string panel in new[] { "Favorites", "History", "Downloads", "Whitelist", "PasswordGenerator", "BreachCheck", "Settings" })
            {
                Assert.Contains($"openPanel('{panel}')", html);
            }

            Assert.Contains("postMessage(JSON.stringify({type:'navigate',panel:panel}))", html);
            Assert.DoesNotContain("url(", html);
        }

        [Fact]
        public void A_custom_background_is_embedded_and_a_missing_one_ignored()
        {
            using var folder = new TempFolder();
            string image = folder.File("bg.png");
            // Three arbitrary bytes are enough, since the file is embedded as base64 without being
            // decoded as an image, under image/png to match the .png name.
            File.WriteAllBytes(image, new byte[] { 1, 2, 3 });

            Assert.Contains("url('data:image/png;base64," + Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "')",
                _service.BuildNewTabPageHtml(image));
            // A path to a file that doesn't exist gives a page without a background instead of an
            // error.
            Assert.DoesNotContain("url(", _service.BuildNewTabPageHtml(folder.File("gone.jpg")));
            Assert.Contains("<html", _service.BuildFallbackNewTabPageHtml());
        }
    }
}
