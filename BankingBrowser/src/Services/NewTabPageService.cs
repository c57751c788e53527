/*
 * Produces the HTML for a new tab as one self-contained string: tiles, styles, script and any
 * background image are all inlined, so the page loads no external files. BuildNewTabPageHtml turns
 * the fixed Tiles table into buttons whose click handler posts a JSON message through the WebView2
 * host object (window.chrome.webview). It embeds the background as a data URI when the file can be
 * read. BuildFallbackNewTabPageHtml returns a bare page in the same colour, with no tiles and no
 * script.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using BankingBrowser.Interfaces;
using BankingBrowser.Model.Enums;

namespace BankingBrowser.Services
{
    /// <summary>
    /// Builds the start page that a new tab shows through NavigateToString: a tile per panel, each
    /// posting {"type":"navigate","panel":"…"} to BrowserView, over the user's background image.
    /// </summary>
    public sealed class NewTabPageService : INewTabPageService
    {
        /// <summary>
        /// The table order is the order of the tiles on the page; the page posts the enum member
        /// name as panel, not its number.
        /// </summary>
        private static readonly (MainWindowView Panel, string Title)[] Tiles =
        {
            (MainWindowView.Favorites, "Favorites"),
            (MainWindowView.History, "History"),
            (MainWindowView.Downloads, "Downloads"),
            (MainWindowView.Whitelist, "Trusted Sites"),
            (MainWindowView.PasswordGenerator, "Password Generator"),
            (MainWindowView.BreachCheck, "Breach Check"),
            (MainWindowView.Settings, "Settings")
        };

        public string BuildNewTabPageHtml(string customBackgroundImagePath)
        {
            var tiles = new StringBuilder();
            foreach (var (panel, title) in Tiles)
            {
                // The panel value is an enum identifier, placed unescaped inside the quoted JS
                // argument; only the visible title is HTML-encoded.
                tiles.Append("<button class=\"tile\" onclick=\"openPanel('")
                    .Append(panel)
                    .Append("')\">")
                    .Append(WebUtility.HtmlEncode(title))
                    .Append("</button>");
            }

            string background = GetBackgroundImageDataUri(customBackgroundImagePath);
            // With no usable image the page keeps the plain colour; otherwise the image covers the
            // viewport, centred, over that colour.
            string backgroundCss = background == null
                ? "background:#f3f5f8;"
                : $"background:#f3f5f8 url('{background}') center/cover no-repeat;";

            // openPanel passes the message through JSON.stringify, so the host receives a JSON
            // string rather than an object.
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>New Tab</title><style>"
                + "body{margin:0;height:100vh;display:flex;align-items:center;justify-content:center;font-family:'Segoe UI',sans-serif;" + backgroundCss + "}"
                + ".tiles{display:flex;flex-wrap:wrap;gap:16px;max-width:720px;justify-content:center}"
                + ".tile{width:150px;height:90px;border:none;border-radius:12px;background:rgba(255,255,255,.9);font-size:15px;cursor:pointer;box-shadow:0 2px 8px rgba(0,0,0,.15)}"
                + ".tile:hover{background:#fff}"
                + "</style></head><body><div class=\"tiles\">" + tiles + "</div><script>"
                + "function openPanel(panel){window.chrome.webview.postMessage(JSON.stringify({type:'navigate',panel:panel}));}"
                + "</script></body></html>";
        }

        public string BuildFallbackNewTabPageHtml()
        {
            return "<!DOCTYPE html><html><head><meta charset=\"utf-8\"><title>New Tab</title></head>"
                + "<body style=\"margin:0;background:#f3f5f8;font-family:'Segoe UI',sans-serif\"></body></html>";
        }

        /// <summary>The image as a data: URI, since the start page cannot read local files; null when there is none.</summary>
        private static string GetBackgroundImageDataUri(string path)
        {
            // A blank path, or a file that no longer exists, falls back to the plain background
            // instead of raising an error.
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return null;
            }

            // The MIME type comes from the extension alone, compared in lower case, so ".PNG"
            // gives image/png; any other extension, such as .jpg or .bmp, or none at all, is
            // labelled image/jpeg.
            string mime = Path.GetExtension(path).ToLowerInvariant() switch
            {
                ".png" => "image/png",
                ".gif" => "image/gif",
                ".webp" => "image/webp",
                _ => "image/jpeg"
            };

            try
            {
                // The whole file is read into memory, and Base64 makes it about a third larger; a
                // 3 MB image becomes about 4 MB of page text.
                return $"data:{mime};base64,{Convert.ToBase64String(File.ReadAllBytes(path))}";
            }
            catch (IOException)
            {
                // A read error, e.g. the file removed or locked after the existence check, gives
                // no background instead of failing the page.
                return null;
            }
        }
    }
}
