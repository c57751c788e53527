/*
 * Describes one trusted site that can be bound to the UI and stored as a data contract. Only
 * IsEnabled, Category and IsInFavorites raise PropertyChanged, and only when the value really
 * changes; a binding does not see later changes to the other properties. IsInFavorites is excluded
 * from both the JSON and the data-contract serializer, so it must be set again after a load.
 */
using System;
using System.ComponentModel;
using System.Runtime.Serialization;
using System.Text.Json.Serialization;

namespace BankingBrowser.Model
{
    /// <summary>
    /// A trusted site: built-in entries are read from banks.json, user entries are kept in the
    /// settings file.
    /// </summary>
    [DataContract]
    public class WhitelistEntry : INotifyPropertyChanged
    {
        private bool _isEnabled = true;
        private string _category;
        private bool _isInFavorites;

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Each new instance gets a fresh Guid; a deserialized entry takes the Id held in the
        /// stored data.
        /// </summary>
        [DataMember]
        public Guid Id { get; set; } = Guid.NewGuid();

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Hostname { get; set; }

        [DataMember]
        public string FaviconUrl { get; set; }

        /// <summary>
        /// New entries match subdomains of Hostname unless this is turned off.
        /// </summary>
        [DataMember]
        public bool WildcardSubdomains { get; set; } = true;

        [DataMember]
        public bool IsBuiltIn { get; set; }

        [DataMember]
        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                // The equality check keeps PropertyChanged from firing on no-op assignments, e.g.
                // setting true on an entry that is already enabled.
                if (_isEnabled == value) return;
                _isEnabled = value;
                OnPropertyChanged(nameof(IsEnabled));
            }
        }

        [DataMember]
        public string Category
        {
            get => _category;
            set
            {
                if (_category == value) return;
                _category = value;
                OnPropertyChanged(nameof(Category));
            }
        }

        [DataMember]
        public DateTime? DateAdded { get; set; }

        [DataMember]
        public DateTime? LastVisited { get; set; }

        /// <summary>Shown state only: whether a favourite points at this site.</summary>
        [JsonIgnore]
        [IgnoreDataMember]
        public bool IsInFavorites
        {
            get => _isInFavorites;
            set
            {
                if (_isInFavorites == value) return;
                _isInFavorites = value;
                OnPropertyChanged(nameof(IsInFavorites));
            }
        }

        public string GetNavigateUrl()
        {
            return "https://" + Hostname;
        }

        private void OnPropertyChanged(string propertyName)
        {
            // With no subscriber the change is simply not announced.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
