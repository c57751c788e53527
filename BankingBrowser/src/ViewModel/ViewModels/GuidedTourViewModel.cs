/*
 * Drives a first-run welcome screen and a guided tour shown over the main window. The constructor
 * builds the step list, whose length depends on build flags, and fills titles and descriptions
 * from application resources, again on each language change. Start, Next, Skip and Finish move one
 * index through the list, re-raising step-derived properties and publishing NavigateToPanel and
 * GuidedTourCompleted messages on the UI dispatcher. The view reports the target's rectangle
 * through SetHighlightPosition, the only place the highlight turns on. Starting the tour or
 * skipping the welcome records the first run in settings.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;
using AbCommons.Commands;
using AbCommons.ViewModels;
using AbLanguage.Interface;
using BankingBrowser.Model;
using BankingBrowser.Model.Enums;
using BankingBrowser.Model.Messages;
using AbLog.Commons.Interfaces;
using Easy.MessageHub;

namespace BankingBrowser.ViewModel.ViewModels;

public sealed class GuidedTourViewModel : BaseViewModel
{
    /// <summary>
    /// Used without a null check whenever a navigation or completion message is published.
    /// </summary>
    private readonly IMessageHub _messageHub;
    /// <summary>
    /// Must not be null: MarkFirstRunComplete reads and saves it without a check.
    /// </summary>
    private readonly AppSettings _settings;
    private readonly IAbLog _log;
    private readonly ILanguage _language;

    private bool _isActive;
    private bool _isWelcomeActive;
    /// <summary>
    /// -1 means no current step; CurrentStep returns null for it and for any index outside the
    /// list.
    /// </summary>
    private int _currentIndex = -1;
    /// <summary>
    /// Built once in the constructor and never resized, so TotalSteps stays fixed; only the step
    /// texts change later.
    /// </summary>
    private readonly List<GuidedTourStep> _steps;

    public bool IsWelcomeActive
    {
        get => _isWelcomeActive;
        private set => SetProperty(ref _isWelcomeActive, value);
    }

    public bool IsActive
    {
        get => _isActive;
        private set
        {
            // Only a real change re-raises the step properties, so setting the same value again
            // sends no notifications.
            if (SetProperty(ref _isActive, value))
            {
                RaiseAllStepProperties();
            }
        }
    }

    public GuidedTourStep? CurrentStep => _currentIndex >= 0 && _currentIndex < _steps.Count ? _steps[_currentIndex] : null;
    public string CurrentStepTitle => CurrentStep?.Title ?? string.Empty;
    public string CurrentStepDescription => CurrentStep?.Description ?? string.Empty;

    public int StepNumber => _currentIndex + 1;
    public int TotalSteps => _steps.Count;
    /// <summary>
    /// With five steps, index 4 is last; with an empty list the -1 index also counts as last.
    /// </summary>
    public bool IsLastStep => _currentIndex == _steps.Count - 1;

    /// <summary>
    /// Fraction of the tour completed: with five steps, index 1 gives 1/4 = 0.25 and index 4 gives
    /// 1.0. A single step counts as complete and an empty list as 0.
    /// </summary>
    public double StepProgress => _steps.Count > 1
        ? (double)_currentIndex / (_steps.Count - 1)
        : (_steps.Count == 1 ? 1.0 : 0.0);

    /// <summary>
    /// The format takes the one-based step number as {0} and the total as {1}, e.g. "Step 2 of 5".
    /// </summary>
    public string StepText => string.Format(
        GetResource("BankingBrowser.Tour.StepCounter", "Step {0} of {1}"),
        StepNumber, TotalSteps);

    /// <summary>
    /// Uses the finish text on the last step, because Next ends the tour there instead of
    /// advancing.
    /// </summary>
    public string NextButtonLabel => IsLastStep
        ? GetResource("BankingBrowser.Tour.Finish", "Start browsing!")
        : GetResource("BankingBrowser.Tour.Next", "Next");

    // Highlight rect
    private double _highlightX;
    private double _highlightY;
    private double _highlightWidth;
    private double _highlightHeight;
    private bool _showHighlight;

    public double HighlightX
    {
        get => _highlightX;
        private set => SetProperty(ref _highlightX, value);
    }

    public double HighlightY
    {
        get => _highlightY;
        private set => SetProperty(ref _highlightY, value);
    }

    public double HighlightWidth
    {
        get => _highlightWidth;
        private set => SetProperty(ref _highlightWidth, value);
    }

    public double HighlightHeight
    {
        get => _highlightHeight;
        private set => SetProperty(ref _highlightHeight, value);
    }

    public bool ShowHighlight
    {
        get => _showHighlight;
        private set => SetProperty(ref _showHighlight, value);
    }

    // Card alignment derived from current step anchor
    public HorizontalAlignment CardHAlignment => GetCardHAlignment();
    public VerticalAlignment CardVAlignment => GetCardVAlignment();
    public Thickness CardMargin => GetCardMargin();

    public ICommand NextCommand { get; }
    public ICommand SkipCommand { get; }
    public ICommand StartCommand { get; }
    public ICommand StartTourFromWelcomeCommand { get; }
    public ICommand SkipWelcomeCommand { get; }

    /// <summary>
    /// Steps are built and translated before the LanguageChanged subscription, so the first
    /// translation runs here synchronously. Every command ignores its parameter.
    /// </summary>
    public GuidedTourViewModel(
        IMessageHub messageHub,
        AppSettings settings,
        IAbLog log,
        ILanguage language)
    {
        _messageHub = messageHub;
        _settings = settings;
        _log = log;
        _language = language;
        _steps = BuildSteps();

        ApplyStepTranslations();
        // A null language service only means no re-translation; the texts still come from
        // application resources.
        if (_language != null)
        {
            _language.LanguageChanged += OnLanguageChanged;
        }

        NextCommand = new RelayCommand(_ => Next());
        SkipCommand = new RelayCommand(_ => Skip());
        StartCommand = new RelayCommand(_ => Start());
        StartTourFromWelcomeCommand = new RelayCommand(_ => StartTourFromWelcome());
        SkipWelcomeCommand = new RelayCommand(_ => SkipWelcome());
    }

    /// <summary>
    /// Only shows the welcome; the tour begins through StartTourFromWelcomeCommand and is skipped
    /// through SkipWelcomeCommand.
    /// </summary>
    public void ShowWelcome()
    {
        _log?.Info("Welcome screen shown.");
        IsWelcomeActive = true;
    }

    /// <summary>
    /// The index must be 0 before IsActive flips, because the IsActive setter raises the step
    /// properties from the current index. If the tour is already active, the setter does not fire,
    /// so a restart raises nothing. The first run is recorded here, so a tour left midway still
    /// counts as shown.
    /// </summary>
    public void Start()
    {
        _log?.Info("Guided tour started.");
        IsWelcomeActive = false;
        MarkFirstRunComplete();
        _currentIndex = 0;
        IsActive = true;
        NavigateForCurrentStep();
    }

    private void StartTourFromWelcome()
    {
        Start();
    }

    /// <summary>
    /// Leaves the tour inactive but publishes the same GuidedTourCompleted message a finished tour
    /// sends.
    /// </summary>
    private void SkipWelcome()
    {
        _log?.Info("Welcome screen skipped.");
        IsWelcomeActive = false;
        MarkFirstRunComplete();
        // Invoke runs synchronously on the UI thread; without an Application or dispatcher nothing
        // is published.
        Application.Current?.Dispatcher?.Invoke(() =>
            _messageHub.Publish(new GuidedTourCompleted()));
    }

    /// <summary>
    /// The coordinates are always stored, but the highlight shows only for a positive width while
    /// the tour is active.
    /// </summary>
    public void SetHighlightPosition(double x, double y, double width, double height)
    {
        HighlightX = x;
        HighlightY = y;
        HighlightWidth = width;
        HighlightHeight = height;
        ShowHighlight = width > 0 && IsActive;
    }

    /// <summary>
    /// Runs synchronously on the dispatcher and re-raises only the text properties; layout, index
    /// and highlight stay as they are.
    /// </summary>
    private void OnLanguageChanged(AbLanguage.Model.LanguageMeta newLanguage)
    {
        Application.Current?.Dispatcher?.Invoke(() =>
        {
            ApplyStepTranslations();
            InvokePropertyChanged(nameof(StepText));
            InvokePropertyChanged(nameof(NextButtonLabel));
            InvokePropertyChanged(nameof(CurrentStepTitle));
            InvokePropertyChanged(nameof(CurrentStepDescription));
        });
    }

    /// <summary>
    /// The current text is the fallback, so a missing resource keeps the previous text in place
    /// instead of clearing it.
    /// </summary>
    private void ApplyStepTranslations()
    {
        foreach (var step in _steps)
        {
            if (!string.IsNullOrEmpty(step.TitleKey))
            {
                step.Title = GetResource(step.TitleKey, step.Title);
            }
            if (!string.IsNullOrEmpty(step.DescriptionKey))
            {
                step.Description = GetResource(step.DescriptionKey, step.Description);
            }
        }
    }

    /// <summary>
    /// Saves only on the first change to true, so later calls from Start, SkipWelcome or Finish
    /// write nothing.
    /// </summary>
    private void MarkFirstRunComplete()
    {
        if (!_settings.HasShownGuidedTour)
        {
            _settings.HasShownGuidedTour = true;
            _settings.Save();
        }
    }

    private void Next()
    {
        // At the last index the button acts as finish; with five steps, index 3 moves to 4, and
        // pressing again at 4 calls Finish.
        if (_currentIndex >= _steps.Count - 1)
        {
            // Last step's button → "Start browsing!" → finish
            Finish();
            return;
        }

        _currentIndex++;
        // Raised explicitly because IsActive does not change between steps, so its setter would
        // not notify.
        RaiseAllStepProperties();
        NavigateForCurrentStep();
    }

    private void Skip()
    {
        _log?.Info("Guided tour skipped.");
        Finish();
    }

    /// <summary>
    /// Setting IsActive to false raises the step properties while the index still points at the
    /// current step. The reset to -1 comes afterward with no notification, so bindings keep those
    /// values until the next raise.
    /// </summary>
    private void Finish()
    {
        _log?.Info("Guided tour finished.");
        IsActive = false;
        ShowHighlight = false;
        _currentIndex = -1;
        MarkFirstRunComplete();
        Application.Current?.Dispatcher?.Invoke(() =>
            _messageHub.Publish(new GuidedTourCompleted()));
    }

    /// <summary>
    /// Only steps with a NavigateTo view publish a message; steps without one publish nothing.
    /// </summary>
    private void NavigateForCurrentStep()
    {
        var step = CurrentStep;
        if (step?.NavigateTo is MainWindowView view)
        {
            Application.Current?.Dispatcher?.Invoke(() =>
                _messageHub.Publish(new NavigateToPanel(view)));
        }
    }

    /// <summary>
    /// Every step-derived property reads _currentIndex, so all of them are raised together after
    /// the index moves. The highlight stays hidden until the view reports the new target through
    /// SetHighlightPosition.
    /// </summary>
    private void RaiseAllStepProperties()
    {
        InvokePropertyChanged(nameof(CurrentStep));
        InvokePropertyChanged(nameof(CurrentStepTitle));
        InvokePropertyChanged(nameof(CurrentStepDescription));
        InvokePropertyChanged(nameof(StepNumber));
        InvokePropertyChanged(nameof(TotalSteps));
        InvokePropertyChanged(nameof(IsLastStep));
        InvokePropertyChanged(nameof(StepProgress));
        InvokePropertyChanged(nameof(StepText));
        InvokePropertyChanged(nameof(NextButtonLabel));
        InvokePropertyChanged(nameof(CardHAlignment));
        InvokePropertyChanged(nameof(CardVAlignment));
        InvokePropertyChanged(nameof(CardMargin));
        ShowHighlight = false; // Will be shown after layout measurement
    }

    /// <summary>
    /// A null step or a Center anchor yields Center; TopRight, for example, yields Right.
    /// </summary>
    private HorizontalAlignment GetCardHAlignment()
    {
        return CurrentStep?.CardAnchor switch
        {
            TourCardAnchor.TopLeft or TourCardAnchor.BottomLeft => HorizontalAlignment.Left,
            TourCardAnchor.TopRight or TourCardAnchor.BottomRight => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Center
        };
    }

    /// <summary>
    /// BottomLeft is not listed, so it ends up vertically centered while GetCardHAlignment aligns
    /// it left.
    /// </summary>
    private VerticalAlignment GetCardVAlignment()
    {
        return CurrentStep?.CardAnchor switch
        {
            TourCardAnchor.TopLeft or TourCardAnchor.TopCenter or TourCardAnchor.TopRight => VerticalAlignment.Top,
            TourCardAnchor.BottomCenter or TourCardAnchor.BottomRight => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Center
        };
    }

    /// <summary>
    /// Top anchors get 84 above, and side anchors 14 from their edge; bottom anchors get 20 from
    /// the bottom. BottomLeft, Center and a null step get no margin.
    /// </summary>
    private Thickness GetCardMargin()
    {
        return CurrentStep?.CardAnchor switch
        {
            TourCardAnchor.TopLeft => new Thickness(14, 84, 0, 0),
            TourCardAnchor.TopCenter => new Thickness(0, 84, 0, 0),
            TourCardAnchor.TopRight => new Thickness(0, 84, 14, 0),
            TourCardAnchor.BottomCenter => new Thickness(0, 0, 0, 20),
            TourCardAnchor.BottomRight => new Thickness(0, 0, 14, 20),
            _ => new Thickness(0)
        };
    }

    /// <summary>
    /// List order is tour order. The password generator step appears only in non-restricted builds,
    /// and breach check only when it is also available, so the tour has five to seven steps.
    /// </summary>
    private List<GuidedTourStep> BuildSteps()
    {
        var steps = new List<GuidedTourStep>
        {
            // 1. Banking mode — top-left, highlighting the banking mode indicator
            new GuidedTourStep
            {
                TitleKey = "BankingBrowser.Tour.Step.BankingMode.Title",
                DescriptionKey = "BankingBrowser.Tour.Step.BankingMode.Description",
                CardAnchor = TourCardAnchor.TopLeft,
                HighlightTarget = "BankingModeIndicatorHost"
            },

            // 2. Whitelist
            new GuidedTourStep
            {
                TitleKey = "BankingBrowser.Tour.Step.Whitelist.Title",
                DescriptionKey = "BankingBrowser.Tour.Step.Whitelist.Description",
                NavigateTo = MainWindowView.Whitelist,
                CardAnchor = TourCardAnchor.Center
            }
        };

        // 3. Password Generator (non-restricted only)
        if (!RestrictedFeatureLimits.IsRestrictedBuild)
        {
            steps.Add(new GuidedTourStep
            {
                TitleKey = "BankingBrowser.Tour.Step.PasswordGenerator.Title",
                DescriptionKey = "BankingBrowser.Tour.Step.PasswordGenerator.Description",
                NavigateTo = MainWindowView.PasswordGenerator,
                CardAnchor = TourCardAnchor.Center
            });

            // 3b. Breach Check (non-restricted only, when available)
            if (RestrictedFeatureLimits.IsBreachCheckAvailable)
            {
                steps.Add(new GuidedTourStep
                {
                    TitleKey = "BankingBrowser.Tour.Step.BreachCheck.Title",
                    DescriptionKey = "BankingBrowser.Tour.Step.BreachCheck.Description",
                    NavigateTo = MainWindowView.BreachCheck,
                    CardAnchor = TourCardAnchor.Center
                });
            }
        }

        // 4. Settings
        steps.Add(new GuidedTourStep
        {
            TitleKey = "BankingBrowser.Tour.Step.Settings.Title",
            DescriptionKey = "BankingBrowser.Tour.Step.Settings.Description",
            NavigateTo = MainWindowView.Settings,
            CardAnchor = TourCardAnchor.Center
        });

        // 5. On-Screen Keyboard
        steps.Add(new GuidedTourStep
        {
            TitleKey = "BankingBrowser.Tour.Step.OnScreenKeyboard.Title",
            DescriptionKey = "BankingBrowser.Tour.Step.OnScreenKeyboard.Description",
            CardAnchor = TourCardAnchor.TopRight,
            HighlightTarget = "HamburgerButton"
        });

        // 6. Finish — top-center, highlighting the address bar
        steps.Add(new GuidedTourStep
        {
            TitleKey = "BankingBrowser.Tour.Step.Finish.Title",
            DescriptionKey = "BankingBrowser.Tour.Step.Finish.Description",
            CardAnchor = TourCardAnchor.TopCenter,
            HighlightTarget = "MainAddressBar"
        });

        return steps;
    }

    /// <summary>
    /// Falls back when there is no Application, the key is not found, or the resource is not a
    /// string.
    /// </summary>
    private static string GetResource(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;
}
