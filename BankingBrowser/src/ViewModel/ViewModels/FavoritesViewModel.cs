/*
 * Backs the favourites panel. It keeps every stored bookmark in one list and shows a filtered,
 * sorted copy of it, which is rebuilt whenever the full list, the search text or the sort
 * direction changes. The first load is started once through EnsureLoaded and reads the stored
 * bookmarks off the UI thread. Bookmarks typed into the panel are checked and saved on a worker
 * thread before they reach the list. Add and remove messages from the hub update both the visible
 * list and the stored settings.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLog.Commons.Interfaces;
using BankingBrowser.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Model.Messages;
using Easy.MessageHub;

namespace BankingBrowser.ViewModel.ViewModels
{
    public sealed class FavoritesViewModel : BaseViewModel
    {
        private readonly AppSettings _settings;
        private readonly IMessageHub _messageHub;
        private readonly IAbLog _log;
        private readonly ITelemetryService _telemetryService;

        /// <summary>
        /// Holds all loaded bookmarks. Its CollectionChanged handler rebuilds FilteredBookmarks, so
        /// the visible list follows every single add or remove.
        /// </summary>
        private readonly ObservableCollection<Bookmark> _allBookmarks = new ObservableCollection<Bookmark>();
        private string _newTitle = "";
        private string _newUrl = "";
        private string _validationError = "";
        private string _searchText = "";
        private bool _sortAscending = true;
        private bool _isLoading = true;
        private bool _isAddingFavorite;
        private bool _loaded;
        /// <summary>
        /// Set only while the first load fills _allBookmarks, so that many adds cause one refresh
        /// instead of one per item.
        /// </summary>
        private bool _suppressCollectionRefresh;

        /// <summary>
        /// Rebuilt in full by RefreshFilteredBookmarks each time and never edited item by item, so
        /// changes belong in _allBookmarks.
        /// </summary>
        public ObservableCollection<Bookmark> FilteredBookmarks { get; } = new ObservableCollection<Bookmark>();

        public string NewTitle
        {
            get => _newTitle;
            set => SetProperty(ref _newTitle, value ?? "");
        }

        public string NewUrl
        {
            get => _newUrl;
            set
            {
                // Editing the URL clears an old error and asks WPF to re-run CanExecute, since
                // AddFavoriteCommand is enabled only for a non-blank URL.
                if (SetProperty(ref _newUrl, value ?? ""))
                {
                    ValidationError = "";
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public string ValidationError
        {
            get => _validationError;
            private set => SetProperty(ref _validationError, value ?? "");
        }

        public string SearchText
        {
            get => _searchText;
            set
            {
                if (SetProperty(ref _searchText, value ?? ""))
                    RefreshFilteredBookmarks();
            }
        }

        public bool SortAscending
        {
            get => _sortAscending;
            private set
            {
                if (SetProperty(ref _sortAscending, value))
                    RefreshFilteredBookmarks();
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            private set
            {
                if (SetProperty(ref _isLoading, value))
                    NotifyBusy();
            }
        }

        public bool IsAddingFavorite
        {
            get => _isAddingFavorite;
            private set
            {
                if (SetProperty(ref _isAddingFavorite, value))
                {
                    NotifyBusy();
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }

        public bool IsBusy => _isLoading || _isAddingFavorite;

        /// <summary>
        /// When both flags are set, the adding text takes precedence over the loading text.
        /// </summary>
        public string BusyTitle => _isAddingFavorite
            ? GetResource("BankingBrowser.Favorites.BusyAdding", "Adding favourite…")
            : GetResource("BankingBrowser.Favorites.BusyLoading", "Loading favourites…");

        public int FavoriteCount => _allBookmarks.Count;

        public ICommand AddFavoriteCommand { get; }
        public ICommand OpenBookmarkCommand { get; }
        public ICommand OpenBookmarkInNewTabCommand { get; }
        public ICommand DeleteBookmarkCommand { get; }
        public ICommand ToggleSortCommand { get; }

        public FavoritesViewModel(
            AppSettings settings,
            IMessageHub messageHub,
            IAbLog log,
            ITelemetryService telemetryService)
        {
            _settings = settings;
            _messageHub = messageHub;
            _log = log;
            _telemetryService = telemetryService;

            // Each add or remove in the full list rebuilds the filtered view and updates the
            // count, unless the first load has suppressed it.
            _allBookmarks.CollectionChanged += (_, __) =>
            {
                if (_suppressCollectionRefresh)
                    return;

                RefreshFilteredBookmarks();
                InvokePropertyChanged(nameof(FavoriteCount));
            };

            AddFavoriteCommand = new RelayCommand(
                _ => AddFavoriteAsync(),
                _ => !string.IsNullOrWhiteSpace(NewUrl) && !IsAddingFavorite && !IsLoading);

            OpenBookmarkCommand = new RelayCommandGeneric<Bookmark>(b => OpenBookmark(b));
            OpenBookmarkInNewTabCommand = new RelayCommandGeneric<Bookmark>(b => OpenBookmark(b, forceNewTab: true));
            DeleteBookmarkCommand = new RelayCommandGeneric<Bookmark>(DeleteBookmark);
            ToggleSortCommand = new RelayCommand(_ => SortAscending = !SortAscending);

            _messageHub.Subscribe<AddToFavorites>(msg => AddBookmark(msg.Url, msg.Title));
            _messageHub.Subscribe<RemoveFromFavorites>(msg => RemoveBookmarkByUrl(msg.Url));
        }

        /// <summary>
        /// The flag is set before the load starts, so a repeated call returns at once and cannot
        /// start a second load. The returned task is discarded and not awaited.
        /// </summary>
        public void EnsureLoaded()
        {
            if (_loaded)
                return;

            _loaded = true;
            _ = InitialLoadAsync();
        }

        private void NotifyBusy()
        {
            InvokePropertyChanged(nameof(IsBusy));
            InvokePropertyChanged(nameof(BusyTitle));
        }

        /// <summary>
        /// The empty Background-priority dispatcher call yields first, so the busy state can render
        /// before the work starts. The bookmarks are then read on a worker thread, and
        /// ConfigureAwait(true) returns to the UI thread for the collection updates. If reading
        /// fails, the list loads empty and IsLoading still goes false.
        /// </summary>
        private async Task InitialLoadAsync()
        {
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            IList<Bookmark> loaded;
            try
            {
                loaded = await Task.Run(() =>
                {
                    var list = new System.Collections.Generic.List<Bookmark>(_settings.Bookmarks.Count);
                    foreach (var bm in _settings.Bookmarks)
                    {
                        EnsureFaviconUrl(bm);
                        list.Add(bm);
                    }
                    return (IList<Bookmark>)list;
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _log?.Error("FavoritesViewModel: failed to load bookmarks: " + ex.Message);
                loaded = Array.Empty<Bookmark>();
            }

            // Refresh is suppressed for the Clear and each Add. For example, 40 bookmarks give one
            // refresh and one FavoriteCount notification instead of 41.
            _suppressCollectionRefresh = true;
            try
            {
                _allBookmarks.Clear();
                foreach (var bookmark in loaded)
                    _allBookmarks.Add(bookmark);
            }
            finally
            {
                _suppressCollectionRefresh = false;
            }

            RefreshFilteredBookmarks();
            InvokePropertyChanged(nameof(FavoriteCount));
            IsLoading = false;
        }

        /// <summary>
        /// The search trims the text and matches it case-insensitively anywhere in the title or the
        /// URL, with a null treated as empty. For example, "bank" matches the title "MyBank". Blank
        /// search text shows everything. Results are ordered by title, ignoring case, in the
        /// current direction.
        /// </summary>
        private void RefreshFilteredBookmarks()
        {
            IEnumerable<Bookmark> view = _allBookmarks;

            if (!string.IsNullOrWhiteSpace(_searchText))
            {
                var q = _searchText.Trim();
                view = view.Where(b =>
                    (b.Title ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    (b.Url ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0);
            }

            view = _sortAscending
                ? view.OrderBy(b => b.Title, StringComparer.OrdinalIgnoreCase)
                : view.OrderByDescending(b => b.Title, StringComparer.OrdinalIgnoreCase);

            var sorted = view.ToList();
            FilteredBookmarks.Clear();
            foreach (var bm in sorted)
                FilteredBookmarks.Add(bm);
        }

        /// <summary>
        /// This is async void because it runs from a command. Failures are caught and shown as
        /// ValidationError instead of being thrown.
        /// </summary>
        private async void AddFavoriteAsync()
        {
            var url = NormalizeUrl(NewUrl.Trim());
            if (!Uri.TryCreate(url, UriKind.Absolute, out _))
            {
                ValidationError = GetResource("BankingBrowser.Favorites.ValidationInvalidUrl",
                    "Please enter a valid website URL.");
                return;
            }

            // The duplicate check compares the normalised URL against the loaded list, ignoring
            // case.
            if (_allBookmarks.Any(b => b.Url.Equals(url, StringComparison.OrdinalIgnoreCase)))
            {
                ValidationError = GetResource("BankingBrowser.Favorites.ValidationDuplicate",
                    "This URL is already in your favourites.");
                return;
            }

            // A blank title falls back to the URL's host name.
            var title = string.IsNullOrWhiteSpace(NewTitle) ? ExtractHost(url) : NewTitle.Trim();
            ValidationError = "";
            _log?.Info($"CMD: Manually added favourite: {url}");

            IsAddingFavorite = true;
            // This yields at Background priority so the "Adding favourite…" overlay is drawn
            // before the worker thread saves.
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);

            string errorMessage = null;
            Bookmark bookmark = null;
            try
            {
                // The bookmark is created, added to the stored settings and saved on a worker
                // thread. It enters _allBookmarks only after the save succeeds, back on the UI
                // thread.
                await Task.Run(() =>
                {
                    bookmark = new Bookmark { Title = title, Url = url, DateAdded = DateTime.UtcNow };
                    EnsureFaviconUrl(bookmark);
                    _settings.Bookmarks.Add(bookmark);
                    _settings.Save();
                }).ConfigureAwait(true);
            }
            catch (Exception ex)
            {
                _log?.Error($"Failed to save favourite: {ex.Message}");
                // The unsaved bookmark leaves the settings too, so a retry does not add it twice.
                if (bookmark != null) _settings.Bookmarks.Remove(bookmark);
                errorMessage = GetResource("BankingBrowser.Favorites.SaveFailed",
                    "Failed to save the favourite. Please try again.");
            }
            finally
            {
                // Resetting this in finally re-enables the command and clears the overlay on both
                // success and failure.
                IsAddingFavorite = false;
            }

            if (errorMessage != null)
            {
                ValidationError = errorMessage;
                return;
            }

            _allBookmarks.Add(bookmark);
            _telemetryService.RecordEvent("favorites", "add", "source=favoritesPanel");

            // Clearing NewUrl also clears ValidationError and re-queries the command through its
            // setter.
            NewTitle = "";
            NewUrl = "";
            ValidationError = "";
        }

        /// <summary>
        /// Called for AddToFavorites messages. Blank URLs and URLs already in the loaded list,
        /// compared ignoring case, are ignored. The URL and title are stored as given, and the
        /// settings are saved at once on the calling thread.
        /// </summary>
        public void AddBookmark(string url, string title)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            if (_allBookmarks.Any(b => b.Url.Equals(url, StringComparison.OrdinalIgnoreCase))) return;

            var bm = new Bookmark { Title = title, Url = url };
            EnsureFaviconUrl(bm);
            _allBookmarks.Add(bm);
            _settings.Bookmarks.Add(bm);
            _settings.Save();
        }

        /// <summary>
        /// This removes the bookmark locally, then publishes RemoveFromFavorites for other
        /// listeners. This instance subscribes to that message as well. If it receives it, the
        /// second removal finds nothing and does not save.
        /// </summary>
        private void DeleteBookmark(Bookmark bookmark)
        {
            if (bookmark == null) return;
            _log?.Info($"CMD: Delete favourite: {bookmark.Url}");
            _telemetryService.RecordEvent("favorites", "remove", "source=favoritesPanel");
            RemoveBookmarkByUrl(bookmark.Url);
            _messageHub.Publish(new RemoveFromFavorites(bookmark.Url));
        }

        private void OpenBookmark(Bookmark bookmark, bool forceNewTab = false)
        {
            if (bookmark == null) return;
            // The bookmark opens in a new tab when the caller forces it or when the user setting
            // asks for it.
            var openInNewTab = forceNewTab || _settings.OpenFavoriteInNewTab;
            _log?.Info($"CMD: Open favourite: {bookmark.Url} (newTab={openInNewTab})");
            _messageHub.Publish(new NavigateToUrl(bookmark.Url, openInNewTab));
        }

        /// <summary>
        /// Only the first matching entry in the loaded list is removed. Settings are saved only
        /// when the stored list actually lost an entry.
        /// </summary>
        private void RemoveBookmarkByUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;
            var existing = _allBookmarks.FirstOrDefault(b => b.Url.Equals(url, StringComparison.OrdinalIgnoreCase));
            if (existing != null)
                _allBookmarks.Remove(existing);

            // RemoveAll also clears any case-variant duplicates in the stored list. The stored list
            // is searched even before the panel has loaded, so the toolbar star can remove too.
            if (_settings.Bookmarks.RemoveAll(b => b.Url.Equals(url, StringComparison.OrdinalIgnoreCase)) > 0)
                _settings.Save();
        }

        private static void EnsureFaviconUrl(Bookmark bm)
        {
            if (!string.IsNullOrEmpty(bm.FaviconUrl)) return;
            if (string.IsNullOrEmpty(bm.Url)) return;
            if (Uri.TryCreate(bm.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? bm.Url : "https://" + bm.Url,
                              UriKind.Absolute, out var uri))
                bm.FaviconUrl = $"https://{uri.Host}/favicon.ico";
        }

        private static string NormalizeUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            return url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? url : "https://" + url;
        }

        /// <summary>
        /// Returns the parsed host, or the input unchanged when it is not an absolute URI.
        /// </summary>
        private static string ExtractHost(string url)
        {
            try { if (Uri.TryCreate(url, UriKind.Absolute, out var u)) return u.Host; }
            catch { }
            return url;
        }

        /// <summary>
        /// Looks the key up in the application's resources. The fallback is used when there is no
        /// current Application, the key is missing, or the resource is not a string.
        /// </summary>
        private static string GetResource(string key, string fallback = "")
            => System.Windows.Application.Current?.TryFindResource(key) as string ?? fallback;
    }
}
