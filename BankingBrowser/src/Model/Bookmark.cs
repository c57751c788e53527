/*
 * A saved page with its title, address, icon address and the time it was added.
 */
using System;

namespace BankingBrowser.Model
{
    public class Bookmark
    {
        public string Title { get; set; }
        public string Url { get; set; }
        public string FaviconUrl { get; set; }
        public DateTime DateAdded { get; set; }
    }
}
