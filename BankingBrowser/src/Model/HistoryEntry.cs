/*
 * A visited page as the history keeps it. Timestamp defaults to the local time at creation. Only
 * IsInFavorites raises change notifications, so bound views do not follow changes to the other
 * properties. IsInFavorites is left out of the JSON, so it has to be set again after loading.
 */
using System;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace BankingBrowser.Model
{
    public class HistoryEntry : INotifyPropertyChanged
    {
        private bool _isInFavorites;

        public event PropertyChangedEventHandler PropertyChanged;

        public string Url { get; set; }
        public string Title { get; set; }
        public string FaviconUrl { get; set; }
        public DateTime Timestamp { get; set; } = DateTime.Now;

        /// <summary>Shown state only: whether a favourite points at this page.</summary>
        [JsonIgnore]
        public bool IsInFavorites
        {
            get => _isInFavorites;
            set
            {
                // An unchanged value returns early, so bound views are not notified for nothing.
                if (_isInFavorites == value) return;
                _isInFavorites = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsInFavorites)));
            }
        }
    }
}
