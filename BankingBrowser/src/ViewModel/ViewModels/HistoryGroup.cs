/*
 * Groups the history entries of one day under a heading built from that day's date in the current
 * culture's long format.
 */
using System;
using System.Collections.ObjectModel;
using BankingBrowser.Model;

namespace BankingBrowser.ViewModel.ViewModels
{
    /// <summary>
    /// A day group in the history popup.
    /// </summary>
    public sealed class HistoryGroup
    {
        public string DateLabel { get; }
        public DateTime DateKey { get; }
        public ObservableCollection<HistoryEntry> Entries { get; } = new ObservableCollection<HistoryEntry>();

        public HistoryGroup(DateTime dateKey)
        {
            DateKey = dateKey;
            var today = DateTime.Today;
            // The date is compared exactly with DateTime.Today, so the Today and Yesterday
            // prefixes appear only when dateKey is a midnight date value. Any other time of day
            // gets the plain label.
            if (dateKey == today)
                DateLabel = $"Today - {dateKey:dddd, d MMMM yyyy}";
            else if (dateKey == today.AddDays(-1))
                DateLabel = $"Yesterday - {dateKey:dddd, d MMMM yyyy}";
            else
                DateLabel = dateKey.ToString("dddd, d MMMM yyyy");
        }
    }
}
