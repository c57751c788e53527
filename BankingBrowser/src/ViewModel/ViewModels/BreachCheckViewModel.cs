/*
 * Backs the email breach check panel: CheckAsync sends the entered address to HackCheckService,
 * then moves back onto the UI thread to fill the result flags, the status message and the Breaches
 * list. After every answer it starts a 15-second cooldown. A timer counts the cooldown down, and
 * CheckCommand stays disabled until it ends. The selected breach feeds the detail panel and the
 * open-site command. The sort toggle reorders the existing list in place. Telemetry records only
 * the result type and the breach count.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLog.Commons.Interfaces;
using BankingBrowser.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using BankingBrowser.Model.Messages;
using BankingBrowser.Services;
using Easy.MessageHub;

namespace BankingBrowser.ViewModel.ViewModels;

/// <summary>ViewModel for the email breach check panel (Have I Been Pwned).</summary>
public sealed class BreachCheckViewModel : BaseViewModel
{
    private readonly HackCheckService _hackCheckService;
    private readonly IMessageHub _messageHub;
    private readonly IAbLog _log;
    private readonly ITelemetryService _telemetryService;

    private string _email = "";
    private string _statusMessage = "";
    private bool _isChecking;
    private bool _hasResult;
    private bool _isClean;
    private string _checkedEmail = "";
    /// <summary>
    /// UTC time when the current cooldown started; the timer callback reads it to work out the
    /// seconds left.
    /// </summary>
    private DateTime _lastCheckTime = DateTime.MinValue;
    private int _cooldownSeconds;
    /// <summary>
    /// At most one cooldown timer is kept. StartCooldown disposes the previous one before creating
    /// a new one, and the timer disposes itself when the count reaches zero.
    /// </summary>
    private Timer? _cooldownTimer;
    private BreachInfo? _selectedBreach;
    private bool _sortDescending = true;
    private const int CooldownDuration = 15;

    /// <summary>Email address to check against breaches.</summary>
    public string Email
    {
        get => _email;
        set
        {
            SetProperty(ref _email, value);
            // Only a non-empty value clears the previous result, so typing a new address hides the
            // old answer. CheckAsync clears the box by writing the backing field, so the result it
            // just set is kept.
            if (!string.IsNullOrEmpty(value))
            {
                StatusMessage = "";
                HasResult = false;
                IsClean = false;
                CheckedEmail = "";
                Breaches.Clear();
                SelectedBreach = null;
            }
        }
    }

    /// <summary>Status or error message shown below the input.</summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    /// <summary>True while the HIBP request is in flight.</summary>
    public bool IsChecking
    {
        get => _isChecking;
        set => SetProperty(ref _isChecking, value);
    }

    /// <summary>True when a result has been received (clean or breached).</summary>
    public bool HasResult
    {
        get => _hasResult;
        set => SetProperty(ref _hasResult, value);
    }

    /// <summary>True when the email was not found in any breach.</summary>
    public bool IsClean
    {
        get => _isClean;
        private set => SetProperty(ref _isClean, value);
    }

    /// <summary>The email address that was checked (for display in result messages).</summary>
    public string CheckedEmail
    {
        get => _checkedEmail;
        private set => SetProperty(ref _checkedEmail, value);
    }

    /// <summary>Remaining cooldown seconds after a breach check. 0 when ready.</summary>
    public int CooldownSeconds
    {
        get => _cooldownSeconds;
        set
        {
            // Raises IsOnCooldown and asks WPF to requery commands, so CheckCommand's CanExecute
            // changes as each second ticks.
            if (SetProperty(ref _cooldownSeconds, value))
            {
                InvokePropertyChanged(nameof(IsOnCooldown));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>True when cooldown is active and the check button should be disabled.</summary>
    public bool IsOnCooldown => CooldownSeconds > 0;

    /// <summary>The breach currently selected in the detail panel.</summary>
    public BreachInfo? SelectedBreach
    {
        get => _selectedBreach;
        set
        {
            if (SetProperty(ref _selectedBreach, value))
            {
                InvokePropertyChanged(nameof(HasSelectedBreach));
                CommandManager.InvalidateRequerySuggested();
            }
        }
    }

    /// <summary>True when a breach is selected in the detail panel.</summary>
    public bool HasSelectedBreach => _selectedBreach != null;

    /// <summary>True when there are breaches to show.</summary>
    public bool HasBreaches => Breaches.Count > 0;

    /// <summary>True when breaches are sorted newest-first.</summary>
    public bool SortDescending
    {
        get => _sortDescending;
        private set
        {
            if (SetProperty(ref _sortDescending, value))
                InvokePropertyChanged(nameof(SortLabel));
        }
    }

    /// <summary>Button label for the current sort order.</summary>
    public string SortLabel
    {
        // Each label falls back to English text when no resource with that key is found.
        get => _sortDescending ? GetResource("BankingBrowser.BreachCheck.SortNewest", "Newest first") : GetResource("BankingBrowser.BreachCheck.SortOldest", "Oldest first");
    }

    /// <summary>Breaches found, ordered by breach date.</summary>
    public ObservableCollection<BreachInfo> Breaches { get; } = new();

    /// <summary>Full banner text that adapts to the breach count.</summary>
    public string BreachBannerMessage
    {
        // Only a count of exactly 1 takes the singular text; any other count, zero included, is
        // put into the plural format. For example, 3 breaches gives "This email address was found
        // in 3 known data breaches."
        get => Breaches.Count == 1
            ? GetResource("BankingBrowser.BreachCheck.BannerSingular", "This email address was found in 1 known data breach.")
            : string.Format(GetResource("BankingBrowser.BreachCheck.BannerPlural", "This email address was found in {0} known data breaches."), Breaches.Count);
    }

    /// <summary>Full message text that adapts to the breach count (breach list view).</summary>
    public string BreachCountMessage
    {
        get => Breaches.Count == 1
            ? GetResource("BankingBrowser.BreachCheck.FoundSingular", "Your email was found in 1 known data breach.")
            : string.Format(GetResource("BankingBrowser.BreachCheck.FoundPlural", "Your email was found in {0} known data breaches."), Breaches.Count);
    }

    /// <summary>Command to check an email against breaches.</summary>
    public ICommand CheckCommand { get; }

    /// <summary>Command to open the breach site in the selected browser.</summary>
    public ICommand OpenSelectedSiteCommand { get; }

    /// <summary>Command to navigate to the Password Generator panel.</summary>
    public ICommand NavigateToPasswordGeneratorCommand { get; }

    /// <summary>Command to toggle breach sort order.</summary>
    public ICommand ToggleSortCommand { get; }

    /// <summary>Creates a new instance.</summary>
    public BreachCheckViewModel(
        HackCheckService hackCheckService,
        IMessageHub messageHub,
        IAbLog log,
        ITelemetryService telemetryService)
    {
        _hackCheckService = hackCheckService;
        _messageHub = messageHub;
        _log = log;
        _telemetryService = telemetryService;

        // HasBreaches is computed from Breaches, so it is raised on every add, move, remove or
        // clear.
        Breaches.CollectionChanged += (_, _) => InvokePropertyChanged(nameof(HasBreaches));

        // CheckAsync repeats the IsChecking and cooldown test, so a call that gets past a stale
        // CanExecute still does nothing.
        CheckCommand = new RelayCommand(
            async _ => await CheckAsync(),
            _ => !IsChecking && !IsOnCooldown);

        ToggleSortCommand = new RelayCommand(
            _ => ToggleSort(),
            _ => Breaches.Count > 0);

        OpenSelectedSiteCommand = new RelayCommand(_ =>
            {
                var domain = SelectedBreach?.Domain;
                if (string.IsNullOrWhiteSpace(domain))
                    return;

                var url = domain.StartsWith("http", StringComparison.OrdinalIgnoreCase)
                    ? domain
                    : "https://" + domain;

                // The log line leaves the domain out, and the page opens in a new tab through a
                // NavigateToUrl message.
                _log?.Info("CMD: Open breach site from detail panel [domain redacted]");
                _messageHub.Publish(new NavigateToUrl(url, openInNewTab: true));
            },
            _ => SelectedBreach != null && !string.IsNullOrWhiteSpace(SelectedBreach.Domain));

        NavigateToPasswordGeneratorCommand = new RelayCommand(_ =>
        {
            _log?.Info("CMD: Navigate to Password Generator from breach check panel.");
            // In a restricted build the buy screen is shown instead of the Password Generator
            // panel.
            if (RestrictedFeatureLimits.IsRestrictedBuild)
            {
                _messageHub.Publish(new ShowBuyScreen());
                return;
            }

            _messageHub.Publish(new NavigateToPanel(MainWindowView.PasswordGenerator));
        });
    }

    /// <summary>
    /// Flips the order, then moves the existing items into place instead of clearing and re-adding
    /// them, so the bound items stay the same instances.
    /// </summary>
    private void ToggleSort()
    {
        SortDescending = !_sortDescending;
        var sorted = ApplySortOrder(_sortDescending, Breaches.ToList());
        // Each pass puts sorted[i] at index i, so positions 0..i already match the target order
        // before the next pass. No item is moved more than once.
        for (var i = 0; i < sorted.Count; i++)
        {
            var currentIndex = Breaches.IndexOf(sorted[i]);
            if (currentIndex != i)
                Breaches.Move(currentIndex, i);
        }

        // After reordering, the first breach in the new order becomes the selection.
        if (Breaches.Count > 0)
            SelectedBreach = Breaches[0];
    }

    private async Task CheckAsync()
    {
        // Returns at once when a check is already running or the cooldown is active.
        if (IsChecking || IsOnCooldown)
            return;

        _log?.Info("CMD: Breach check initiated [email redacted]");

        // Captured before the await because the box is cleared later; the captured value is what
        // becomes CheckedEmail.
        var emailToCheck = Email;
        IsChecking = true;
        HasResult = false;
        IsClean = false;
        CheckedEmail = "";
        StatusMessage = "";
        SelectedBreach = null;
        Breaches.Clear();

        try
        {
            // ConfigureAwait(false) lets the code after the await run off the UI thread. For that
            // reason every change to bound state below goes through the Dispatcher. If the call
            // throws, no cooldown starts and the finally block still clears IsChecking.
            var result = await _hackCheckService.CheckEmailAsync(emailToCheck).ConfigureAwait(false);

            await Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // The box is emptied after every answer, including an invalid address or a service
                // error.
                _email = "";
                InvokePropertyChanged(nameof(Email));

                switch (result.ResultType)
                {
                    case HibpResultType.Clean:
                        IsClean = true;
                        break;

                    case HibpResultType.Breached:
                        // The Breached case assumes result.Breaches is not null. The breaches are
                        // added in the current sort order, so a later toggle starts from a
                        // consistent order.
                        foreach (var b in ApplySortOrder(_sortDescending, result.Breaches!))
                            Breaches.Add(b);
                        // These messages are computed from Breaches.Count and raise no change
                        // event of their own, so they are raised here after the list is filled.
                        // The requery lets ToggleSortCommand become enabled.
                        InvokePropertyChanged(nameof(BreachCountMessage));
                        InvokePropertyChanged(nameof(BreachBannerMessage));
                        CommandManager.InvalidateRequerySuggested();
                        if (Breaches.Count > 0)
                            SelectedBreach = Breaches[0];
                        break;

                    case HibpResultType.InvalidEmail:
                        StatusMessage = GetResource("BankingBrowser.BreachCheck.InvalidEmail", "Please enter a valid email address.");
                        break;

                    case HibpResultType.RateLimited:
                        StatusMessage = GetResource("BankingBrowser.BreachCheck.RateLimited", "Too many requests. Please wait a moment before trying again.");
                        break;

                    case HibpResultType.ServiceUnavailable:
                        StatusMessage = GetResource("BankingBrowser.BreachCheck.ServiceUnavailable", "Could not connect to the breach check service. Please check your internet connection and try again.");
                        break;
                }

                // Only a clean or breached answer is a result with a checked email; an invalid
                // address, a rate limit or an unavailable service still starts the cooldown below.
                HasResult = result.ResultType is HibpResultType.Clean or HibpResultType.Breached;
                if (HasResult)
                    CheckedEmail = emailToCheck;

                // The cooldown starts for every result type, so even a rate-limited or invalid
                // attempt blocks the button for 15 seconds.
                StartCooldown();
                RecordBreachCheckTelemetry(result);
            });
        }
        finally
        {
            IsChecking = false;
        }
    }

    private void RecordBreachCheckTelemetry(HibpResult result)
    {
        var resultType = result.ResultType.ToString();
        var parameters = $"result={resultType}";

        // Only a Breached result reports the breach count as the event value, with 0 if the list
        // is null; every other result reports 0.
        if (result.ResultType == HibpResultType.Breached)
        {
            _telemetryService.RecordEvent("breachCheck", "check", parameters, result.Breaches?.Count ?? 0, false);
        }
        else
        {
            _telemetryService.RecordEvent("breachCheck", "check", parameters, 0d, false);
        }
    }

    /// <summary>
    /// Breaches whose date cannot be parsed sort as DateTime.MinValue: they come last when
    /// newest-first and first when oldest-first. Both LINQ sorts are stable, so items with the same
    /// date keep their input order.
    /// </summary>
    private static System.Collections.Generic.List<BreachInfo> ApplySortOrder(bool descending, System.Collections.Generic.IEnumerable<BreachInfo> breaches)
    {
        if (!descending)
        {
            return breaches
                .OrderBy(b => ParseBreachDate(b.BreachDate))
                .ToList();
        }

        return breaches
            .OrderByDescending(b => ParseBreachDate(b.BreachDate))
            .ToList();
    }

    private static DateTime ParseBreachDate(string dateStr)
    {
        // The invariant culture keeps the parsing the same on every system locale. For example,
        // "2019-05-01" always parses, while an empty or malformed string gives DateTime.MinValue.
        return DateTime.TryParse(dateStr, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? parsed
            : DateTime.MinValue;
    }

    private static string GetResource(string key, string fallback = "")
    {
        // Gives the fallback when there is no Application, when the key is missing, or when the
        // resource is not a string.
        return Application.Current?.TryFindResource(key) as string ?? fallback;
    }

    private void StartCooldown()
    {
        // The count starts from the full 15 seconds, and the timer's first tick comes one second
        // later.
        _lastCheckTime = DateTime.UtcNow;
        CooldownSeconds = CooldownDuration;

        _cooldownTimer?.Dispose();
        _cooldownTimer = new Timer(_ =>
        {
            // The seconds left are taken from the clock instead of being decreased per tick, so
            // late or skipped ticks cannot drift. For example, 3.7 s elapsed truncates to 3, which
            // leaves 12.
            var elapsed = (int)(DateTime.UtcNow - _lastCheckTime).TotalSeconds;
            var remaining = Math.Max(0, CooldownDuration - elapsed);
            // The timer callback runs on a thread-pool thread, so the property, and the command
            // requery it triggers, is set on the UI thread.
            Application.Current?.Dispatcher?.Invoke(() => CooldownSeconds = remaining);
            // The timer stops itself once the count reaches zero.
            if (remaining <= 0)
                _cooldownTimer?.Dispose();
        }, null, 1000, 1000);
    }
}
