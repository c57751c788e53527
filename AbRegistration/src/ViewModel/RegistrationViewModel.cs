/*
 * Single shared state object for the registration UI: RegistrationHelper writes its properties,
 * and bindings read them, for example through StateConverter. Each bindable property ignores a
 * write of an equal value; otherwise it calls OnPropertyChanged with its own name, so only real
 * changes notify. Internal setters limit writes to this assembly, and CloseTimer and
 * AppInformation are plain auto-properties that send no notification.
 */
using System;
using System.Globalization;
using System.Timers;
using System.Windows;
using AbApi.Model.DataTransferObjects;
using AbCommons.Models;
using AbCommons.ViewModels;

namespace AbRegistration.ViewModel
{
  public class RegistrationViewModel : NotifyingValueObject
  {
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static readonly RegistrationViewModel Instance = new RegistrationViewModel();

    /// <summary>
    /// Created and cleared by RegistrationHelper; null when no close is pending.
    /// </summary>
    public Timer CloseTimer { get; set; }
    public AppInformation AppInformation { get; set; }

    private RegistrationViewModel()
    {
      // Starts in online mode, with the lite-registration panel hidden until ShowRegistration
      // makes it visible. The -1 matches the value the lite-registration API returns when no send
      // date is recorded.
      UseOnlineLiteReg = true;
      NoInternet = false;
      DaysSinceActivationLinkWasSent = -1;
      LiteRegistrationVisibility = Visibility.Hidden;
    }

    private bool _useOnlineLiteReg;
    public bool UseOnlineLiteReg
    {
      get { return _useOnlineLiteReg; }
      internal set
      {
        if (value.Equals(_useOnlineLiteReg))
        {
          return;
        }
        _useOnlineLiteReg = value;
        OnPropertyChanged("UseOnlineLiteReg");
      }
    }

    private User _user;
    public User User
    {
      get { return _user; }
      set
      {
        // The static object.Equals handles null on either side before using the instance's own
        // equality.
        if (Equals(value, _user))
        {
          return;
        }
        _user = value;
        OnPropertyChanged("User");
      }
    }

    /// <summary>
    /// A counter rather than a flag: nested operations each add one and later remove one. For
    /// example, RegisterProgramOnline plus its RequestActivationLink peak at 2 and return to 0 once
    /// both finish.
    /// </summary>
    private int _isChecking;
    public int IsChecking
    {
      get { return _isChecking; }
      internal set
      {
        if (value.Equals(_isChecking))
        {
          return;
        }
        _isChecking = value;
        OnPropertyChanged("IsChecking");
      }
    }

    /// <summary>
    /// While true, CheckForActivation keeps polling; setting it false ends the loop after the
    /// current poll.
    /// </summary>
    private bool _isWaitingForActivation;
    public bool IsWaitingForActivation
    {
      get { return _isWaitingForActivation; }
      internal set
      {
        if (value.Equals(_isWaitingForActivation))
        {
          return;
        }
        _isWaitingForActivation = value;
        OnPropertyChanged("IsWaitingForActivation");
      }
    }

    private bool _termsAndPrivacyPolicyChecked;
    public bool TermsAndPrivacyPolicyChecked
    {
      get { return _termsAndPrivacyPolicyChecked; }
      set
      {
        if (value.Equals(_termsAndPrivacyPolicyChecked))
        {
          return;
        }
        _termsAndPrivacyPolicyChecked = value;
        OnPropertyChanged("TermsAndPrivacyPolicyChecked");
      }
    }

    /// <summary>
    /// StateConverter checks this before IsWaitingForActivation, so it takes precedence in the view
    /// choice.
    /// </summary>
    private bool _noInternet;
    public bool NoInternet
    {
      get { return _noInternet; }
      set
      {
        if (value.Equals(_noInternet))
        {
          return;
        }
        _noInternet = value;
        OnPropertyChanged("NoInternet");
      }
    }

    private int _daysSinceActivationLinkWasSent;
    public int DaysSinceActivationLinkWasSent
    {
      get { return _daysSinceActivationLinkWasSent; }
      internal set
      {
        if (value.Equals(_daysSinceActivationLinkWasSent))
        {
          return;
        }
        _daysSinceActivationLinkWasSent = value;
        OnPropertyChanged("DaysSinceActivationLinkWasSent");
      }
    }

    /// <summary>
    /// Outranks every other state in StateConverter and is the value RegisterProgram returns.
    /// </summary>
    private bool _success;
    public bool Success
    {
      get { return _success; }
      internal set
      {
        if (value.Equals(_success))
        {
          return;
        }
        _success = value;
        OnPropertyChanged("Success");
      }
    }

    private bool _showInNewWindow;
    public bool ShowInNewWindow
    {
      get { return _showInNewWindow; }
      set
      {
        if (value == _showInNewWindow) return;
        _showInNewWindow = value;
        OnPropertyChanged("ShowInNewWindow");
      }
    }

    private CultureInfo _cultureInfo;
    public CultureInfo CultureInfo 
    {
      get { return _cultureInfo; }
      set
      {
        if (value == _cultureInfo) return;
        _cultureInfo = value;
        OnPropertyChanged("CultureInfo");
      }
    }

    /// <summary>
    /// Scored by ValidateProgramByKey during RegisterProgramOffline.
    /// </summary>
    private string _unlockCode;
    public string UnlockCode
    {
      get { return _unlockCode; }
      set
      {
        if (value == _unlockCode) return;
        _unlockCode = value;
        OnPropertyChanged("UnlockCode");
      }
    }

    private Visibility _liteRegistrationVisibility;
    public Visibility LiteRegistrationVisibility
    {
      get { return _liteRegistrationVisibility; }
      set
      {
        if (value == _liteRegistrationVisibility) return;
        _liteRegistrationVisibility = value;
        OnPropertyChanged("LiteRegistrationVisibility");
      }
    }
  }
}
