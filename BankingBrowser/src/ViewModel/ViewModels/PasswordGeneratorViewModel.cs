/*
 * Runs the Password Generator panel. Any change to the length or to a character-set option
 * generates a new password at once through PasswordGeneratorService. Each new password is given a
 * strength rating. Telemetry is recorded only for button presses, and it covers only the options,
 * never the password. Copying to the clipboard can schedule a delayed clear that removes the
 * password only if it is still the clipboard's content.
 */
using System;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLog.Commons.Interfaces;
using BankingBrowser.Interfaces;
using BankingBrowser.Model;
using BankingBrowser.Services;

namespace BankingBrowser.ViewModel.ViewModels;

/// <summary>ViewModel for the Password Generator panel.</summary>
public sealed class PasswordGeneratorViewModel : BaseViewModel
{
    private readonly PasswordGeneratorService _generatorService;
    private readonly AppSettings _settings;
    private readonly IAbLog _log;
    private readonly ITelemetryService _telemetryService;

    private int _length = 16;
    private bool _includeUppercase = true;
    private bool _includeLowercase = true;
    private bool _includeDigits = true;
    private bool _includeSpecial = true;
    private string _generatedPassword = "";
    private PasswordStrength _strength;

    /// <summary>Password length (8–64).</summary>
    public int Length
    {
        get => _length;
        set
        {
            // Limits the length to 8..64; for example 100 becomes 64 and 3 becomes 8. A new
            // password is generated only when the limited value differs from the current one.
            var clamped = Math.Max(8, Math.Min(64, value));
            if (SetProperty(ref _length, clamped))
                Generate();
        }
    }

    /// <summary>Include uppercase letters (A–Z).</summary>
    public bool IncludeUppercase
    {
        get => _includeUppercase;
        set
        {
            // A change to any character-set flag goes through OnCharSetChanged, which keeps
            // HasNoCharSetSelected and the Generate button in step.
            if (SetProperty(ref _includeUppercase, value))
                OnCharSetChanged();
        }
    }

    /// <summary>Include lowercase letters (a–z).</summary>
    public bool IncludeLowercase
    {
        get => _includeLowercase;
        set
        {
            if (SetProperty(ref _includeLowercase, value))
                OnCharSetChanged();
        }
    }

    /// <summary>Include digits (0–9).</summary>
    public bool IncludeDigits
    {
        get => _includeDigits;
        set
        {
            if (SetProperty(ref _includeDigits, value))
                OnCharSetChanged();
        }
    }

    /// <summary>Include special characters.</summary>
    public bool IncludeSpecial
    {
        get => _includeSpecial;
        set
        {
            if (SetProperty(ref _includeSpecial, value))
                OnCharSetChanged();
        }
    }

    /// <summary>True when no character set is selected (disables Generate).</summary>
    public bool HasNoCharSetSelected => !IncludeUppercase && !IncludeLowercase && !IncludeDigits && !IncludeSpecial;

    /// <summary>True if the current build is the restricted Chip Version.</summary>
    public bool IsChipVersion => App.IsChipVersion;

    /// <summary>The generated password.</summary>
    public string GeneratedPassword
    {
        get => _generatedPassword;
        private set
        {
            // Strength is updated only when the text actually changes. When no set is selected, it
            // is worked out for the empty string.
            if (SetProperty(ref _generatedPassword, value))
                Strength = _generatorService.EvaluateStrength(value);
        }
    }

    /// <summary>Password strength evaluation result.</summary>
    public PasswordStrength Strength
    {
        get => _strength;
        private set => SetProperty(ref _strength, value);
    }

    /// <summary>Command to generate a new password with current options.</summary>
    public ICommand GenerateCommand { get; }

    /// <summary>Command to copy the generated password to the clipboard.</summary>
    public ICommand CopyToClipboardCommand { get; }

    /// <summary>Creates a new instance of <see cref="PasswordGeneratorViewModel"/>.</summary>
    public PasswordGeneratorViewModel(PasswordGeneratorService generatorService, AppSettings settings,
        IAbLog log, ITelemetryService telemetryService)
    {
        _generatorService = generatorService;
        _settings = settings;
        _log = log;
        _telemetryService = telemetryService;

        GenerateCommand = new RelayCommand(
            _ => GenerateFromButton(),
            _ => !HasNoCharSetSelected);

        CopyToClipboardCommand = new RelayCommand(
            _ => CopyToClipboard(),
            _ => !string.IsNullOrEmpty(GeneratedPassword));

        // A password is generated at construction, so one is ready when the panel first shows.
        // This start-up call records no telemetry.
        Generate();
    }

    private void GenerateFromButton()
    {
        // With the defaults, the label is "length=16;upper=yes;lower=yes;digits=yes;special=yes".
        _telemetryService.RecordEvent("passwordGenerator", "generate", BuildOptionsLabel(), 0d, false);
        Generate();
    }

    private string BuildOptionsLabel()
    {
        // The invariant culture keeps the length format fixed whatever the locale.
        return string.Format(CultureInfo.InvariantCulture,
            "length={0};upper={1};lower={2};digits={3};special={4}",
            Length,
            IncludeUppercase ? "yes" : "no",
            IncludeLowercase ? "yes" : "no",
            IncludeDigits ? "yes" : "no",
            IncludeSpecial ? "yes" : "no");
    }

    private void OnCharSetChanged()
    {
        InvokePropertyChanged(nameof(HasNoCharSetSelected));
        CommandManager.InvalidateRequerySuggested();
        Generate();
    }

    private void Generate()
    {
        // With no set selected, the password is emptied instead of calling the service, which also
        // disables the copy command.
        if (HasNoCharSetSelected)
        {
            GeneratedPassword = string.Empty;
            return;
        }

        // Only the options are logged, never the generated value.
        _log?.Info($"CMD: Generate password (length={Length}, upper={IncludeUppercase}, lower={IncludeLowercase}, digits={IncludeDigits}, special={IncludeSpecial})");
        GeneratedPassword = _generatorService.Generate(
            Length, IncludeUppercase, IncludeLowercase, IncludeDigits, IncludeSpecial);
    }

    private void CopyToClipboard()
    {
        if (string.IsNullOrEmpty(GeneratedPassword))
            return;

        try
        {
            Clipboard.SetText(GeneratedPassword);
            _log?.Info("CMD: Copy generated password to clipboard");

            if (_settings.ClearClipboardAfterTimeout)
            {
                // The timeout setting is in seconds; for example 30 gives a delay of 30000 ms.
                var delayMs = _settings.ClipboardClearTimeoutSeconds * 1000;
                // The copied value is captured so the delayed clear compares against this
                // password, even if a new one is generated before the timer ends.
                var copied = GeneratedPassword;
                // The continuation runs on a thread-pool thread. It moves onto the UI thread for
                // clipboard access, and any error while clearing is ignored.
                Task.Delay(delayMs).ContinueWith(_ =>
                {
                    try
                    {
                        Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            // The clipboard is cleared only if it still holds exactly this
                            // password, so anything the user copied in the meantime stays.
                            if (Clipboard.ContainsText() && Clipboard.GetText() == copied)
                                Clipboard.Clear();
                        });
                    }
                    catch { }
                });
            }
        }
        catch (Exception ex)
        {
            _log?.Error("Failed to copy to clipboard.", ex);
        }
    }
}
