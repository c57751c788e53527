using System;
using System.Collections.Generic;

namespace BankingBrowser.Helpers
{
    /// <summary>
    /// Which of the engine's context menu items BrowserView offers, and their translated labels.
    /// Developer tools, sharing and other items that leave the browser are left out.
    /// </summary>
    public static class BrowserContextMenuPolicy
    {
        private static readonly HashSet<string> AllowedItems = new(StringComparer.OrdinalIgnoreCase)
        {
            "back", "forward", "reload", "cut", "copy", "paste", "pasteAndMatchStyle", "selectAll",
            "copyLinkLocation", "copyImage", "copyImageLocation", "saveAs", "saveLinkAs", "saveImageAs", "saveMediaAs", "print"
        };

        private static readonly HashSet<string> SaveAsItems = new(StringComparer.OrdinalIgnoreCase)
        {
            "saveAs", "saveLinkAs", "saveImageAs", "saveMediaAs"
        };

        public static bool IsAllowed(string itemName) => AllowedItems.Contains(itemName ?? string.Empty);

        public static bool IsSaveAsCommand(string itemName) => SaveAsItems.Contains(itemName ?? string.Empty);

        /// <summary>The resource key of the item's label, e.g. "BankingBrowser.BrowserView.ContextMenu.copy"; null for items not offered.</summary>
        public static string GetResourceName(string itemName)
        {
            return IsAllowed(itemName) ? "BankingBrowser.BrowserView.ContextMenu." + itemName : null;
        }
    }
}
