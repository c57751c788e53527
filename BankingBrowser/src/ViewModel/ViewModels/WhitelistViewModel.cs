/*
 * Backs the trusted-site panel. One collection holds both built-in and user entries, and two
 * ListCollectionViews over it split them by IsBuiltIn, apply each list's search text and sort with
 * WhitelistComparer. Nothing is read until EnsureLoaded runs the first load. That load reads from
 * the service off the UI thread and fills the collection back on it. Adding, removing and changing
 * a category go through IWhitelistService first, then update the local collection and publish
 * WhitelistChanged. Hub messages from elsewhere trigger a full reload or a favorites refresh. Each
 * list has its own selection property, and both feed the single SelectedEntry that the detail
 * bindings read.
 */
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLog.Commons;
using AbLog.Commons.Interfaces;
using BankingBrowser.Helpers;
using BankingBrowser.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Model.Messages;
using BankingBrowser.Services;
using Easy.MessageHub;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;

namespace BankingBrowser.ViewModel.ViewModels
{
    public sealed class WhitelistViewModel : BaseViewModel
    {
        private readonly ObservableCollection<WhitelistEntry> _allEntries = new ObservableCollection<WhitelistEntry>();
        private readonly IWhitelistService _whitelistService;
        private readonly IMessageHub _messageHub;
        private readonly IAbLog _log;
        private readonly ITelemetryService _telemetryService;
        private readonly AppSettings _settings;
        /// <summary>
        /// The five fields from here on back the add-entry form and its error line.
        /// </summary>
        private string _newEntryUrl = "";
        private string _newEntryDisplayName = "";
        private bool _newEntryWildcard;
        private string _newEntryCategory = "";
        private string _validationError = "";
        /// <summary>
        /// Starts true so the busy overlay shows before the first load completes, not only while it
        /// runs.
        /// </summary>
        private bool _isLoading = true;
        private bool _isAddingEntry;
        /// <summary>
        /// Guards EnsureLoaded so the initial load starts at most once per instance.
        /// </summary>
        private bool _loaded;
        private string _userSearchText = "";
        private string _builtInSearchText = "";
        /// <summary>
        /// Sort options are indexes into SortOptions and into the WhitelistComparer switch: 0 is
        /// name A–Z, 1 is name Z–A, 2 is favorites first and then most recent, 3 is most recent.
        /// </summary>
        private int _userSortOption;
        private int _builtInSortOption;
        /// <summary>
        /// Used by UserListContentHeight. For example, 3 user entries give 186 and 5 entries would
        /// give 310, which the cap cuts to 280.
        /// </summary>
        private const double UserListRowHeight = 62.0;
        private const double UserListMaxHeight = 280.0;
        private WhitelistEntry _selectedEntry;

        public static readonly IReadOnlyList<string> Categories = WhitelistCategoryHelper.All;

        /// <summary>
        /// The position in this array must equal each option's index, because the sort getters read
        /// SortOptions[index] directly.
        /// </summary>
        public static readonly IReadOnlyList<WhitelistSortOption> SortOptions = new[]
        {
            new WhitelistSortOption(0),
            new WhitelistSortOption(1),
            new WhitelistSortOption(2),
            new WhitelistSortOption(3),
        };

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                // NotifyBusy runs only when SetProperty reports a change. IsBusy and BusyTitle
                // depend on both flags.
                if (SetProperty(ref _isLoading, value))
                    NotifyBusy();
            }
        }

        public bool IsAddingEntry
        {
            get => _isAddingEntry;
            private set
            {
                if (SetProperty(ref _isAddingEntry, value))
                {
                    NotifyBusy();
                    // Makes WPF re-query CanExecute, so the add command's predicate, which reads
                    // IsAddingEntry, is re-evaluated at once.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsBusy => _isLoading || _isAddingEntry;

        /// <summary>
        /// When both flags are set, the adding text wins.
        /// </summary>
        public string BusyTitle => _isAddingEntry ? "Adding entry…" : "Loading trusted sites…";

        private void NotifyBusy()
        {
            InvokePropertyChanged(nameof(IsBusy));
            InvokePropertyChanged(nameof(BusyTitle));
        }

        public string NewEntryUrl
        {
            get => _newEntryUrl;
            set
            {
                SetProperty(ref _newEntryUrl, value);
                // Any edit to the URL clears the previous error message.
                ValidationError = "";
            }
        }

        public string NewEntryDisplayName
        {
            get => _newEntryDisplayName;
            set => SetProperty(ref _newEntryDisplayName, value);
        }

        public bool NewEntryWildcard
        {
            get => _newEntryWildcard;
            set => SetProperty(ref _newEntryWildcard, value);
        }

        public string NewEntryCategory
        {
            get => _newEntryCategory;
            set => SetProperty(ref _newEntryCategory, value);
        }

        public string ValidationError
        {
            get => _validationError;
            set => SetProperty(ref _validationError, value);
        }

        public string UserSearchText
        {
            get => _userSearchText;
            set
            {
                // The view does not watch _userSearchText, so Refresh is what re-runs the filter
                // with the new text.
                if (SetProperty(ref _userSearchText, value))
                    UserEntries.Refresh();
            }
        }

        public string BuiltInSearchText
        {
            get => _builtInSearchText;
            set
            {
                if (SetProperty(ref _builtInSearchText, value))
                    BuiltInEntries.Refresh();
            }
        }

        public WhitelistSortOption UserSelectedSortOption
        {
            get => SortOptions[_userSortOption];
            set
            {
                // A null selection falls back to index 2. An unchanged index returns early so the
                // comparer is not rebuilt. Assigning CustomSort re-sorts the view.
                var index = value?.Index ?? 2;
                if (_userSortOption == index)
                    return;
                _userSortOption = index;
                InvokePropertyChanged(nameof(UserSelectedSortOption));
                UserEntries.CustomSort = new WhitelistComparer(index, _settings);
            }
        }

        public WhitelistSortOption BuiltInSelectedSortOption
        {
            get => SortOptions[_builtInSortOption];
            set
            {
                var index = value?.Index ?? 2;
                if (_builtInSortOption == index)
                    return;
                _builtInSortOption = index;
                InvokePropertyChanged(nameof(BuiltInSelectedSortOption));
                BuiltInEntries.CustomSort = new WhitelistComparer(index, _settings);
            }
        }

        public ListCollectionView UserEntries { get; }
        public ListCollectionView BuiltInEntries { get; }

        /// <summary>
        /// Both counts scan the whole collection on each read. Their notices come from the
        /// CollectionChanged handler set up in the constructor.
        /// </summary>
        public int UserSiteCount => _allEntries.Count(e => !e.IsBuiltIn);
        public int BuiltInSiteCount => _allEntries.Count(e => e.IsBuiltIn);
        public bool IsUserListEmpty => UserSiteCount == 0;
        public double UserListContentHeight
            => UserSiteCount == 0 ? 0 : Math.Min(UserSiteCount * UserListRowHeight, UserListMaxHeight);

        public WhitelistEntry SelectedEntry
        {
            get => _selectedEntry;
            private set
            {
                // Unhook from the old entry before replacing it. Otherwise every entry ever
                // selected would keep raising notices for this view model. The same entry stays
                // hooked, as SetProperty below keeps it.
                if (_selectedEntry is not null && _selectedEntry != value)
                    _selectedEntry.PropertyChanged -= OnSelectedEntryPropertyChanged;

                if (SetProperty(ref _selectedEntry, value))
                {
                    if (_selectedEntry is not null)
                        _selectedEntry.PropertyChanged += OnSelectedEntryPropertyChanged;
                    // Raises the notices for all the properties derived from the selection, so the
                    // detail panel updates together.
                    InvokePropertyChanged(nameof(SelectedEntryIsBuiltIn));
                    InvokePropertyChanged(nameof(SelectedEntryIsUserAdded));
                    InvokePropertyChanged(nameof(SelectedEntryIsInFavorites));
                    InvokePropertyChanged(nameof(SelectedEntryCategory));
                    InvokePropertyChanged(nameof(SelectedEntryCanBeRemoved));
                    InvokePropertyChanged(nameof(ShowSelectedEntryInactiveNotice));
                }
            }
        }

        private WhitelistEntry _selectedUserEntry;

        public WhitelistEntry SelectedUserEntry
        {
            get => _selectedUserEntry;
            set
            {
                // Only a non-null value reaches SelectedEntry, so a null from the bound list
                // clears just this property. The other list's backing field is set directly, which
                // keeps its setter from running and re-entering SelectedEntry.
                if (SetProperty(ref _selectedUserEntry, value) && value is not null)
                {
                    SelectedEntry = value;
                    _selectedBuiltInEntry = null;
                    InvokePropertyChanged(nameof(SelectedBuiltInEntry));
                }
            }
        }

        private WhitelistEntry _selectedBuiltInEntry;

        public WhitelistEntry SelectedBuiltInEntry
        {
            get => _selectedBuiltInEntry;
            set
            {
                if (SetProperty(ref _selectedBuiltInEntry, value) && value is not null)
                {
                    SelectedEntry = value;
                    _selectedUserEntry = null;
                    InvokePropertyChanged(nameof(SelectedUserEntry));
                }
            }
        }

        public bool SelectedEntryIsBuiltIn => SelectedEntry?.IsBuiltIn == true;
        /// <summary>
        /// On a null selection, comparing to false yields false, so neither flag is set when
        /// nothing is selected.
        /// </summary>
        public bool SelectedEntryIsUserAdded => SelectedEntry?.IsBuiltIn == false;
        public bool SelectedEntryCanBeRemoved => SelectedEntry?.IsBuiltIn == false;
        /// <summary>
        /// Scans all bookmarks on each read. ScheduleFavoritesRefresh re-announces it when
        /// bookmarks change.
        /// </summary>
        public bool SelectedEntryIsInFavorites => SelectedEntry is not null && IsInFavorites(SelectedEntry);

        public string SelectedEntryCategory
        {
            get => SelectedEntry?.Category;
            // Writes go through UpdateSelectedEntryCategory, which also persists the change
            // through the service.
            set => UpdateSelectedEntryCategory(value);
        }

        public bool ShowSelectedEntryInactiveNotice
            => RestrictedFeatureLimits.IsRestrictedBuild && SelectedEntry is not null && !SelectedEntry.IsBuiltIn && !SelectedEntry.IsEnabled;

        public ICommand AddEntryCommand { get; }
        public ICommand RemoveEntryCommand { get; }
        public ICommand RemoveSelectedEntryCommand { get; }
        public ICommand NavigateToEntryCommand { get; }
        public ICommand OpenSelectedSiteCommand { get; }

        public WhitelistViewModel(
            IWhitelistService whitelistService,
            IMessageHub messageHub,
            IAbLog log,
            ITelemetryService telemetryService,
            AppSettings settings)
        {
            _whitelistService = whitelistService;
            _messageHub = messageHub;
            _log = log;
            _telemetryService = telemetryService;
            _settings = settings;

            // Both views share _allEntries, so a single Add or Remove reaches both lists through
            // their filters.
            UserEntries = new ListCollectionView(_allEntries)
            {
                Filter = IsUserEntryVisible,
                CustomSort = new WhitelistComparer(_userSortOption, _settings),
            };

            BuiltInEntries = new ListCollectionView(_allEntries)
            {
                Filter = IsBuiltInEntryVisible,
                CustomSort = new WhitelistComparer(_builtInSortOption, _settings),
            };

            // Runs on every add, remove and clear, so a reload raises these notices once per
            // entry.
            _allEntries.CollectionChanged += (_, __) =>
            {
                InvokePropertyChanged(nameof(UserSiteCount));
                InvokePropertyChanged(nameof(BuiltInSiteCount));
                InvokePropertyChanged(nameof(IsUserListEmpty));
                InvokePropertyChanged(nameof(UserListContentHeight));
            };

            // AddEntryAsync is async void and the command does not await it. The predicate blocks
            // re-entry while an add runs.
            AddEntryCommand = new RelayCommand(
                _ => AddEntryAsync(),
                _ => !string.IsNullOrWhiteSpace(NewEntryUrl) && !IsAddingEntry);

            // Built-in entries can never be removed, whether through this command or through
            // RemoveEntry's own guard.
            RemoveEntryCommand = new RelayCommandGeneric<WhitelistEntry>(
                RemoveEntry,
                e => e != null && !e.IsBuiltIn);

            RemoveSelectedEntryCommand = new RelayCommand(
                _ => RemoveEntry(SelectedEntry),
                _ => SelectedEntryCanBeRemoved);

            NavigateToEntryCommand = new RelayCommandGeneric<WhitelistEntry>(
                NavigateToEntry,
                e => e != null && e.IsEnabled);

            OpenSelectedSiteCommand = new RelayCommand(
                _ => NavigateToEntry(SelectedEntry),
                _ => SelectedEntry is not null && SelectedEntry.IsEnabled);

            // Reloads are marshalled with a blocking Dispatcher.Invoke, and favorites refreshes
            // are queued with BeginInvoke.
            _messageHub.Subscribe<AddUrlToWhitelist>(msg => OnExternalEntryAdded(msg.Url));
            _messageHub.Subscribe<AddToFavorites>(_ => ScheduleFavoritesRefresh());
            _messageHub.Subscribe<RemoveFromFavorites>(_ => ScheduleFavoritesRefresh());
        }

        public void EnsureLoaded()
        {
            if (_loaded)
                return;

            _loaded = true;
            // The task is discarded. Load failures are caught inside InitialLoadAsync, so this
            // call returns at once.
            _ = InitialLoadAsync();
        }

        private async Task InitialLoadAsync()
        {
            // Yields one Background-priority cycle so the loading state can render before the work
            // starts.
            await Application.Current.Dispatcher.InvokeAsync(
                () => { }, System.Windows.Threading.DispatcherPriority.Background);

            List<WhitelistEntry> entries;
            try
            {
                // The service read and the favorites and favicon fill-in run on the thread pool.
                // ConfigureAwait(true) resumes on the UI thread, where the bound collection must
                // be changed.
                entries = await Task.Run(() =>
                {
                    var list = _whitelistService.GetAllEntries().ToList();
                    foreach (var entry in list)
                    {
                        entry.IsInFavorites = IsInFavorites(entry);
                        // An entry without a favicon URL but with a hostname gets the site's root
                        // /favicon.ico.
                        if (string.IsNullOrEmpty(entry.FaviconUrl) && !string.IsNullOrEmpty(entry.Hostname))
                            entry.FaviconUrl = "https://" + entry.Hostname + "/favicon.ico";
                    }
                    return list;
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                // A failed read shows an empty list and the error rather than staying in the
                // loading state.
                _log?.Error("Failed to load whitelist entries: " + ex.Message);
                ValidationError = "Failed to load the trusted sites.";
                entries = new List<WhitelistEntry>();
            }

            _allEntries.Clear();
            foreach (var entry in entries)
                _allEntries.Add(entry);

            // Runs after the fill and before AutoSelectFirst, so the first entry picked is the
            // first in the final sort order.
            ApplyDefaultSortOptions();

            AutoSelectFirst();
            IsLoading = false;
        }

        private void ApplyDefaultSortOptions()
        {
            // Favorites first (2) when any bookmarks exist, otherwise name A–Z (0).
            int index = HasUserFavorites() ? 2 : 0;
            SetSortOptions(index);
        }

        private bool HasUserFavorites()
            => _settings?.Bookmarks != null && _settings.Bookmarks.Count > 0;

        private void SetSortOptions(int sortIndex)
        {
            // An index outside 0–3 is ignored and leaves both sorts as they were.
            if (sortIndex < 0 || sortIndex > 3)
                return;

            _userSortOption = sortIndex;
            _builtInSortOption = sortIndex;
            UserEntries.CustomSort = new WhitelistComparer(sortIndex, _settings);
            BuiltInEntries.CustomSort = new WhitelistComparer(sortIndex, _settings);
            InvokePropertyChanged(nameof(UserSelectedSortOption));
            InvokePropertyChanged(nameof(BuiltInSelectedSortOption));
            UserEntries.Refresh();
            BuiltInEntries.Refresh();
        }

        /// <summary>
        /// Synchronous reload on the calling thread, used after an external add. It keeps the
        /// current sort options and does not touch IsLoading.
        /// </summary>
        private void LoadEntries()
        {
            var entries = _whitelistService.GetAllEntries().ToList();
            foreach (var entry in entries)
            {
                entry.IsInFavorites = IsInFavorites(entry);
                if (string.IsNullOrEmpty(entry.FaviconUrl) && !string.IsNullOrEmpty(entry.Hostname))
                    entry.FaviconUrl = "https://" + entry.Hostname + "/favicon.ico";
            }

            _allEntries.Clear();
            foreach (var entry in entries)
                _allEntries.Add(entry);

            // Replaces whatever was selected before the reload with the first visible entry.
            AutoSelectFirst();
        }

        private bool IsUserEntryVisible(object obj)
        {
            // The cast assumes the shared collection holds only WhitelistEntry items.
            var entry = (WhitelistEntry)obj;
            return !entry.IsBuiltIn && MatchesSearch(entry, _userSearchText);
        }

        private bool IsBuiltInEntryVisible(object obj)
        {
            var entry = (WhitelistEntry)obj;
            return entry.IsBuiltIn && MatchesSearch(entry, _builtInSearchText);
        }

        /// <summary>
        /// Blank text matches everything. Otherwise the match is a case-insensitive substring of
        /// the display name or the hostname. A null name makes the first test false, so the
        /// hostname is still tried. For example, "bank" matches the hostname "mybank.example".
        /// </summary>
        private static bool MatchesSearch(WhitelistEntry entry, string searchText)
        {
            if (string.IsNullOrWhiteSpace(searchText))
                return true;

            return entry.DisplayName?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0
                   || entry.Hostname?.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsInFavorites(WhitelistEntry entry)
            => IsFavorite(_settings, entry);

        /// <summary>
        /// Static so WhitelistComparer can call it. An entry counts as a favorite when any bookmark
        /// URL lies on its hostname, as WhitelistService.IsUrlOnHostname judges it. A blank
        /// hostname is never a favorite.
        /// </summary>
        private static bool IsFavorite(AppSettings settings, WhitelistEntry entry)
        {
            if (entry == null || string.IsNullOrWhiteSpace(entry.Hostname))
                return false;

            return settings?.Bookmarks != null
                   && settings.Bookmarks.Any(bookmark =>
                       WhitelistService.IsUrlOnHostname(bookmark?.Url, entry.Hostname));
        }

        private void AutoSelectFirst()
        {
            // Enumerating the view yields its filtered, sorted order. User entries are tried
            // first, then built-in ones, and with both lists empty nothing changes.
            var firstUser = UserEntries.OfType<WhitelistEntry>().FirstOrDefault();
            if (firstUser != null)
            {
                // The backing field is set directly so the list setter does not run its own logic,
                // and SelectedEntry is set on the next line.
                _selectedUserEntry = firstUser;
                SelectedEntry = firstUser;
                InvokePropertyChanged(nameof(SelectedUserEntry));
                return;
            }

            var firstBuiltIn = BuiltInEntries.OfType<WhitelistEntry>().FirstOrDefault();
            if (firstBuiltIn != null)
            {
                _selectedBuiltInEntry = firstBuiltIn;
                SelectedEntry = firstBuiltIn;
                InvokePropertyChanged(nameof(SelectedBuiltInEntry));
            }
        }

        private async void AddEntryAsync()
        {
            // Form values are copied before any await, so edits made while the work runs do not
            // change what gets saved.
            var rawUrl = NewEntryUrl;
            var displayName = NewEntryDisplayName;
            var wildcard = NewEntryWildcard;
            var category = NewEntryCategory;

            ValidationError = "";

            _log?.Info("CMD: Add whitelist entry: " + rawUrl);

            // Checked before the busy state starts. When the limit is reached, ShowBuyScreen is
            // published and nothing is added.
            if (RestrictedFeatureLimits.IsUserWhitelistLimitReached(_whitelistService))
            {
                _messageHub.Publish(new ShowBuyScreen());
                return;
            }

            IsAddingEntry = true;
            // Give the dispatcher one idle cycle to paint the spinner.
            await Application.Current.Dispatcher.InvokeAsync(
                () => { }, System.Windows.Threading.DispatcherPriority.Background);

            string errorMessage = null;
            WhitelistEntry newEntry = null;

            try
            {
                // Validation failures are reported through the captured errorMessage. Returning
                // early from the lambda leaves newEntry null.
                await Task.Run(() =>
                {
                    string hostname;
                    try
                    {
                        // Any exception from normalizing is mapped to the invalid-URL message.
                        hostname = WhitelistService.NormalizeHostname(rawUrl);
                    }
                    catch
                    {
                        errorMessage = "Invalid URL or hostname.";
                        return;
                    }

                    if (string.IsNullOrWhiteSpace(hostname))
                    {
                        errorMessage = "Please enter a valid URL or hostname.";
                        return;
                    }

                    // The duplicate check runs on the normalized hostname, not on the raw input.
                    if (_whitelistService.IsDuplicate(hostname))
                    {
                        errorMessage = "This hostname is already in the trusted list.";
                        return;
                    }

                    newEntry = new WhitelistEntry
                    {
                        DisplayName = string.IsNullOrWhiteSpace(displayName) ? hostname : displayName,
                        Hostname = hostname,
                        WildcardSubdomains = wildcard,
                        IsBuiltIn = false,
                        IsEnabled = true,
                        DateAdded = DateTime.Now,
                        Category = string.IsNullOrWhiteSpace(category) ? null : category,
                        FaviconUrl = "https://" + hostname + "/favicon.ico",
                    };

                    // An exception from saving propagates out of Task.Run and is caught below.
                    _whitelistService.AddUserEntry(newEntry);
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _log?.Error("Failed to persist whitelist entry: " + ex.Message);
                errorMessage = "Failed to save the entry. Please try again.";
            }
            finally
            {
                // The busy state is cleared on success, on validation failure and on exception
                // alike.
                IsAddingEntry = false;
            }

            // Every path that leaves newEntry null also sets errorMessage, so newEntry is not null
            // past this check.
            if (errorMessage != null)
            {
                ValidationError = errorMessage;
                return;
            }

            // Computed here, on the UI thread, once the entry exists.
            newEntry.IsInFavorites = IsInFavorites(newEntry);
            _allEntries.Add(newEntry);
            _selectedUserEntry = newEntry;
            SelectedEntry = newEntry;
            InvokePropertyChanged(nameof(SelectedUserEntry));
            _selectedBuiltInEntry = null;
            InvokePropertyChanged(nameof(SelectedBuiltInEntry));

            // Resetting the URL also clears ValidationError through its setter.
            NewEntryUrl = "";
            NewEntryDisplayName = "";
            NewEntryWildcard = false;
            NewEntryCategory = "";

            _messageHub.Publish(new WhitelistChanged());
            var wildcardTag = newEntry.WildcardSubdomains ? "yes" : "no";
            _telemetryService.RecordEvent("whitelist", "add", $"source=whitelistPanel;wildcard={wildcardTag}");
        }

        private void RemoveEntry(WhitelistEntry entry)
        {
            if (entry == null || entry.IsBuiltIn)
                return;

            _log?.Info("CMD: Remove whitelist entry: " + entry.Hostname);

            // The service removal comes first, so an exception there leaves the local list
            // unchanged.
            _whitelistService.RemoveUserEntry(entry.Id);
            _allEntries.Remove(entry);

            // When the removed entry was selected, both list selections and SelectedEntry are
            // cleared, then the first remaining entry is picked.
            if (ReferenceEquals(SelectedEntry, entry))
            {
                _selectedUserEntry = null;
                _selectedBuiltInEntry = null;
                InvokePropertyChanged(nameof(SelectedUserEntry));
                InvokePropertyChanged(nameof(SelectedBuiltInEntry));
                SelectedEntry = null;
                AutoSelectFirst();
            }

            _messageHub.Publish(new WhitelistChanged());
            _telemetryService.RecordEvent("whitelist", "remove", "source=whitelistPanel");
        }

        private void NavigateToEntry(WhitelistEntry entry)
        {
            if (entry == null)
                return;

            var url = entry.GetNavigateUrl();
            _log?.Info("CMD: Navigate to whitelist entry: " + url);
            _messageHub.Publish(new NavigateToUrl(url, openInNewTab: true));
        }

        /// <summary>
        /// Attached only to the current SelectedEntry, so only its IsEnabled and Category changes
        /// are forwarded.
        /// </summary>
        private void OnSelectedEntryPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(WhitelistEntry.IsEnabled))
                InvokePropertyChanged(nameof(ShowSelectedEntryInactiveNotice));
            else if (e.PropertyName == nameof(WhitelistEntry.Category))
                InvokePropertyChanged(nameof(SelectedEntryCategory));
        }

        private void UpdateSelectedEntryCategory(string category)
        {
            // Blank input means no category and is stored as null. Built-in entries cannot be
            // edited, and an unchanged value skips the service call.
            var normalized = string.IsNullOrWhiteSpace(category) ? null : category;
            if (SelectedEntry == null || SelectedEntry.IsBuiltIn)
                return;

            if (string.Equals(SelectedEntry.Category, normalized, StringComparison.Ordinal))
                return;

            // The in-memory entry is updated before the service call persists the change.
            SelectedEntry.Category = normalized;
            _whitelistService.UpdateUserEntryCategory(SelectedEntry.Id, normalized);
            _log?.Info($"CMD: Update whitelist category: {SelectedEntry.Hostname} → {normalized ?? "(none)"}");
        }

        private void OnExternalEntryAdded(string rawUrl)
        {
            if (string.IsNullOrWhiteSpace(rawUrl))
                return;

            // Invoke blocks the publisher until the reload finishes. The whole list is re-read
            // from the service rather than only the one URL being added.
            Application.Current?.Dispatcher?.Invoke(LoadEntries);
        }

        private void ScheduleFavoritesRefresh()
        {
            // Queued on the dispatcher. Only views sorted by favorites (option 2) are refreshed,
            // because favorites affect no other sort or filter.
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                foreach (var entry in _allEntries)
                    entry.IsInFavorites = IsInFavorites(entry);

                if (_userSortOption == 2)
                    UserEntries.Refresh();
                if (_builtInSortOption == 2)
                    BuiltInEntries.Refresh();
                InvokePropertyChanged(nameof(SelectedEntryIsInFavorites));
            }));
        }

        private sealed class WhitelistComparer : IComparer
        {
            private readonly int _sortOption;
            private readonly AppSettings _settings;

            public WhitelistComparer(int sortOption, AppSettings settings)
            {
                _sortOption = sortOption;
                _settings = settings;
            }

            public int Compare(object x, object y)
            {
                // The casts assume the views hold only WhitelistEntry items.
                var a = (WhitelistEntry)x;
                var b = (WhitelistEntry)y;

                switch (_sortOption)
                {
                    case 0:
                        // A null display name sorts by hostname instead.
                        return string.Compare(a.DisplayName ?? a.Hostname, b.DisplayName ?? b.Hostname,
                            StringComparison.OrdinalIgnoreCase);

                    case 1:
                        return string.Compare(b.DisplayName ?? b.Hostname, a.DisplayName ?? a.Hostname,
                            StringComparison.OrdinalIgnoreCase);

                    case 3:
                    {
                        // The locals are read crosswise, a's from b and b's from a. If a was
                        // visited more recently than b, aTime holds b's older time and the result
                        // is negative, so a sorts first. Entries with neither time get MinValue
                        // and sort last.
                        var aTime = b.LastVisited ?? b.DateAdded ?? DateTime.MinValue;
                        var bTime = a.LastVisited ?? a.DateAdded ?? DateTime.MinValue;
                        return aTime.CompareTo(bTime);
                    }

                    default:
                    {
                        var aFav = IsFavorite(_settings, a);
                        var bFav = IsFavorite(_settings, b);
                        if (aFav != bFav)
                            return bFav.CompareTo(aFav);
                        var aTime = b.LastVisited ?? b.DateAdded ?? DateTime.MinValue;
                        var bTime = a.LastVisited ?? a.DateAdded ?? DateTime.MinValue;
                        return aTime.CompareTo(bTime);
                    }
                }
            }
        }
    }
}
