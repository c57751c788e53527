/*
 * Drives the lite-registration flow, keeping its state in RegistrationViewModel.Instance and a few
 * static fields. RegisterProgram calls StartRegistration, which validates the input and returns
 * early when no registration is needed or one already exists. With a local email it checks the
 * newsletter; otherwise it shows the registration UI or starts activation polling. The UI then
 * calls the online, offline, resend or reset methods, and each UI path reports success through
 * LiteRegistrationSuccess, whose three-second timer calls CloseRegistration. CloseRegistration
 * stores the data, stops polling, closes the window, releases RegisterProgram's wait and runs the
 * completion command.
 */
using System;
using System.Globalization;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using AbApi.Model.DataTransferObjects;
using RegistrationApi = AbApi.Model.Api.RegistrationApi;
using AbCommons.Helper;
using AbCommons.Models;
using AbRegistration.Model.Api;
using AbRegistration.View.Windows;

namespace AbRegistration.ViewModel
{
  public static class RegistrationHelper
  {
    /// <summary>
    /// Runs at most once, because ExecuteRegistrationCompleteCommand clears it after executing.
    /// </summary>
    private static ICommand RegistrationCompleteCommand { get; set; }

    /// <summary>
    /// True while a CheckForActivation loop runs, so later calls return at once instead of starting
    /// a second loop.
    /// </summary>
    private static bool _checkForActivation;
    /// <summary>
    /// Set while the modal window is open; ShowRegistration clears it when ShowDialog returns.
    /// </summary>
    private static RegistrationWindow _registrationWindow;
    /// <summary>
    /// Replaced on each RegisterProgram call and cancelled by CloseRegistration to end that call's
    /// wait.
    /// </summary>
    private static System.Threading.CancellationTokenSource _registerProgramCts;

    /// <summary>
    /// Returns Success once the flow ends: at once if StartRegistration settled it, otherwise after
    /// CloseRegistration cancels the token.
    /// </summary>
    public static async Task<bool> RegisterProgram(AppInformation appInformation, CultureInfo cultureInfo,
      ICommand registrationCompletedCommand = null, bool showInNewWindow = true)
    {
      _registerProgramCts = new System.Threading.CancellationTokenSource();
      var started = await StartRegistration(appInformation, cultureInfo, registrationCompletedCommand, showInNewWindow);
      if (!started)
      {
        try
        {
          // Cancellation makes Task.Delay throw TaskCanceledException, and the empty catch turns
          // that into the loop's exit.
          while (true)
          {
            await Task.Delay(5000, _registerProgramCts.Token); //Just wait for register process closer
          }
        }
        catch (TaskCanceledException)
        {
        }
      }
      return RegistrationViewModel.Instance.Success;
    }

    /// <summary>
    /// True means the flow ended without UI: no registration was needed, one already existed, or
    /// the newsletter confirmed the user. False means the UI was shown or activation polling
    /// started. Bad input throws ArgumentException from the validation.
    /// </summary>
    public static async Task<bool> StartRegistration(AppInformation appInformation, CultureInfo cultureInfo,
      ICommand registrationCompletedCommand = null, bool showInNewWindow = true)
    {
      RegistrationCompleteCommand = registrationCompletedCommand;
      RegistrationViewModel.Instance.AppInformation = appInformation;
      RegistrationViewModel.Instance.CultureInfo = cultureInfo;
      RegistrationViewModel.Instance.ShowInNewWindow = showInNewWindow;

      // Validation reads the singleton, so the assignments above must come first. It also ensures
      // Features is non-null before NeedLiteRegistration, which would throw otherwise.
      CheckModelParameter();

      RegistrationApi.RegisterProgram(appInformation);
      DebugHelper.FireAndForget(RegistrationApi.TrackPrograms(appInformation, cultureInfo));

      // Keeps a user that is already set and loads the stored one only when none is.
      RegistrationViewModel.Instance.User = RegistrationViewModel.Instance.User
                                            ?? RegistrationApi.GetUser();

      if (!LiteRegistrationApi.NeedLiteRegistration(appInformation))
      {
        RegistrationViewModel.Instance.Success = true;
        ExecuteRegistrationCompleteCommand();
        return true; // No registration needed for this product, program will open
      }

      if (LiteRegistrationApi.HasLiteReg(appInformation))
      {
        RegistrationViewModel.Instance.Success = true;
        ExecuteRegistrationCompleteCommand();
        return true; // Already registered for this product, show program
      }

      // With a stored email the newsletter is checked first. Failing that, a link sent within 14
      // days sets IsWaitingForActivation and polling starts instead of opening the UI here. The
      // first poll that finds no activation then calls ShowRegistration.
      if (RegistrationApi.HasLocalEmail())
      {
        if (await CheckUserInNewsletter()) return true;

        if (RegistrationViewModel.Instance.IsWaitingForActivation)
        {
          DebugHelper.FireAndForget(CheckForActivation(2500));
          return false;
        }
      }
      ShowRegistration();
      return false;
    }

    internal static async Task<bool> CheckUserInNewsletter()
    {
      // ConfigureAwait(false) lets the rest of this method run off the UI thread, so the
      // view-model writes below may happen on a pool thread.
      if (await IsUserInNewsLetter().ConfigureAwait(false))
      {
        RegistrationViewModel.Instance.Success = true;
        ExecuteRegistrationCompleteCommand();
        return true;
      }

      // With the default 14 days, waiting resumes only if a link was sent within that window.
      RegistrationViewModel.Instance.IsWaitingForActivation = LiteRegistrationApi.WasActivationLinkSendForProgram(RegistrationViewModel.Instance.AppInformation.AppId);
      return false;
    }

    /// <summary>
    /// The key is checked at once, but the result is reported only after a fixed 5000 ms delay,
    /// with IsChecking raised the whole time. An invalid key returns false and changes nothing
    /// else.
    /// </summary>
    public static async Task<bool> RegisterProgramOffline()
    {
      RegistrationViewModel.Instance.IsChecking++;
      RegistrationViewModel.Instance.User = RegistrationViewModel.Instance.User
                                            ?? RegistrationApi.GetUser();

      bool isValid = LiteRegistrationApi.ValidateProgramByKey(RegistrationViewModel.Instance.AppInformation.AppName,
                                                 RegistrationViewModel.Instance.UnlockCode);

      await Task.Delay(5000);
      RegistrationViewModel.Instance.IsChecking--;
      if (!isValid)
      {
        return false;
      }

      LiteRegistrationSuccess();
      return true;
    }

    /// <summary>
    /// Any exception, not only a network error, is treated as no connection: NoInternet is set and
    /// false is returned.
    /// </summary>
    private static async Task<bool> IsUserInNewsLetter()
    {
      try
      {
        if (!await AbApi.Model.Api.LiteRegistrationApi.IsUserInNewsletter(RegistrationViewModel.Instance.User.Email,
          RegistrationViewModel.Instance.AppInformation, RegistrationViewModel.Instance.CultureInfo)) return false;

        LiteRegistrationSuccess();
        return true;
      }
      catch (Exception)
      {
        RegistrationViewModel.Instance.NoInternet = true;
        return false;
      }
    }

    /// <summary>
    /// Newsletter membership means immediate success, a failed check sets NoInternet, and otherwise
    /// an activation link is requested and polling starts. Each exit decrements IsChecking once to
    /// balance the increment, while RequestActivationLink keeps its own count.
    /// </summary>
    public static async Task RegisterProgramOnline()
    {
      RegistrationViewModel.Instance.IsChecking++;
      RegistrationViewModel.Instance.User = RegistrationViewModel.Instance.User
                                            ?? RegistrationApi.GetUser();

      RegistrationApi.UpdateOrRegisterUser(RegistrationApi.GetUser());

      try
      {
        if (await AbApi.Model.Api.LiteRegistrationApi.IsUserInNewsletter(RegistrationViewModel.Instance.User.Email,
          RegistrationViewModel.Instance.AppInformation, RegistrationViewModel.Instance.CultureInfo))
        {
          RegistrationViewModel.Instance.IsChecking--;
          LiteRegistrationSuccess();
          return;
        }
      }
      catch (Exception)
      {
        RegistrationViewModel.Instance.NoInternet = true;
        RegistrationViewModel.Instance.IsChecking--;
        return;
      }

      if (await RequestActivationLink())
      {
        DebugHelper.FireAndForget(CheckForActivation(2500));
      }
      RegistrationViewModel.Instance.IsChecking--;
    }

    /// <summary>
    /// Returns the UI to the initial online form and clears the stored send date, so a later
    /// StartRegistration does not resume waiting.
    /// </summary>
    public static void ResetActivationRequest()
    {
      RegistrationViewModel.Instance.Success = false;
      RegistrationViewModel.Instance.UseOnlineLiteReg = true;
      RegistrationViewModel.Instance.NoInternet = false;
      RegistrationViewModel.Instance.IsWaitingForActivation = false;
      RegistrationViewModel.Instance.TermsAndPrivacyPolicyChecked = false;

      LiteRegistrationApi.ResetActivationLinkDateForProgram(RegistrationViewModel.Instance.AppInformation.AppId);
    }

    /// <summary>
    /// IsWaitingForActivation is set before the request. If the request fails, NoInternet is set as
    /// well, and StateConverter shows the no-internet view because it checks NoInternet first.
    /// </summary>
    public static async Task ResendActivationLink()
    {
      RegistrationViewModel.Instance.IsChecking++;
      RegistrationViewModel.Instance.Success = false;
      RegistrationViewModel.Instance.NoInternet = false;

      await Task.Delay(500);
      RegistrationViewModel.Instance.IsWaitingForActivation = true;

      if (await RequestActivationLink())
      {
        DebugHelper.FireAndForget(CheckForActivation(2500));
      }
      RegistrationViewModel.Instance.IsChecking--;
    }

    /// <summary>
    /// Tries up to maxTries times with no pause between attempts, retrying only on WebException;
    /// other exceptions propagate. Example: with the default 3, three WebExceptions set NoInternet
    /// and return false. On success the returned LiteRegistration replaces the program's record and
    /// is stored.
    /// </summary>
    private static async Task<bool> RequestActivationLink(int maxTries = 3)
    {
      RegistrationViewModel.Instance.IsChecking++;
      Program program = RegistrationApi.GetProgramById(RegistrationViewModel.Instance.AppInformation.AppId);
      int counter = 0;
      while (counter < maxTries)
      {
        try
        {
          program.LiteRegistration = await AbApi.Model.Api.LiteRegistrationApi.SendActivationLink(RegistrationViewModel.Instance.User,
            RegistrationViewModel.Instance.AppInformation, RegistrationViewModel.Instance.CultureInfo, program);

          RegistrationViewModel.Instance.IsWaitingForActivation = true;
          RegistrationViewModel.Instance.IsChecking--;

          RegistrationApi.StoreRegistration();
          return true;
        }
        catch (WebException)
        {
          /*NOP*/
        }
        counter++;
      }

      RegistrationViewModel.Instance.NoInternet = true;
      RegistrationViewModel.Instance.IsChecking--;
      return false;
    }

    /// <summary>
    /// Polls every pollingTimeout ms while IsWaitingForActivation is true, so clearing that flag in
    /// CloseRegistration or ResetActivationRequest ends the loop. A successful poll with no
    /// activation resets the failure count and shows the registration UI. Consecutive failures are
    /// counted, and counter++ &gt; 2 first holds on the fourth one, which sets NoInternet and
    /// returns false.
    /// </summary>
    private static async Task<bool> CheckForActivation(int pollingTimeout = 2500)
    {
      if(_checkForActivation)
      {
        return false;
      }
      _checkForActivation = true;
      int counter = 0;
      while (RegistrationViewModel.Instance.IsWaitingForActivation)
      {
        try
        {
          if (await AbApi.Model.Api.LiteRegistrationApi.IsApplicationActivatedForUser(RegistrationViewModel.Instance.User.Email,
            RegistrationViewModel.Instance.AppInformation, RegistrationViewModel.Instance.CultureInfo))
          {
            RegistrationViewModel.Instance.IsWaitingForActivation = false;
            _checkForActivation = false;
            LiteRegistrationSuccess();
            // Leaves without the delay; the flag reset after the loop then changes nothing.
            break;
          }
          counter = 0;
          RegistrationViewModel.Instance.NoInternet = false;
          ShowRegistration();
        }
        catch
        {
          if (counter++ > 2)
          {
            RegistrationViewModel.Instance.NoInternet = true;
            _checkForActivation = false;
            return false;
          }
        }
        await Task.Delay(pollingTimeout);
      }

      _checkForActivation = false;
      return true;
    }
    
    /// <summary>
    /// Runs on the GUI thread. In window mode it opens a modal RegistrationWindow only when none is
    /// open. ShowDialog blocks until the window closes, and the field is then cleared so a later
    /// call can open a new one. Without window mode only the visibility changes.
    /// </summary>
    private static void ShowRegistration()
    {
      ViewHelper.ExecuteOnGuiThread(() =>
      {
        RegistrationViewModel.Instance.LiteRegistrationVisibility = Visibility.Visible;
        if (!RegistrationViewModel.Instance.ShowInNewWindow)
        {
          return;
        }
        
        if(_registrationWindow != null)
        {
          return;
        }

        _registrationWindow = new RegistrationWindow
        {
          WindowStartupLocation = WindowStartupLocation.CenterScreen,
          ShowInTaskbar = true
        };

        _registrationWindow.Activate();
        _registrationWindow.Focus();
        _registrationWindow.ShowDialog();
        _registrationWindow = null;
      });
    }

    /// <summary>
    /// Records the registration and sets Success. It then arms a one-shot 3000 ms timer (AutoReset
    /// false) whose Elapsed handler closes the registration.
    /// </summary>
    private static void LiteRegistrationSuccess()
    {
      DebugHelper.FireAndForget(RegistrationApi.TrackPrograms(RegistrationViewModel.Instance.AppInformation, RegistrationViewModel.Instance.CultureInfo));
      LiteRegistrationApi.MarkLiteRegistrationForProgram(RegistrationViewModel.Instance.AppInformation);
      RegistrationViewModel.Instance.Success = true;

      RegistrationViewModel.Instance.CloseTimer = RegistrationViewModel.Instance.CloseTimer ?? new System.Timers.Timer(3000);
      RegistrationViewModel.Instance.CloseTimer.Elapsed += CloseTimerOnElapsed;
      RegistrationViewModel.Instance.CloseTimer.AutoReset = false;
      RegistrationViewModel.Instance.CloseTimer.Enabled = true;
      RegistrationViewModel.Instance.CloseTimer.Start();
    }

    /// <summary>
    /// System.Timers.Timer raises Elapsed on a thread-pool thread, so the close is marshalled to
    /// the GUI thread.
    /// </summary>
    private static void CloseTimerOnElapsed(object sender,
      System.Timers.ElapsedEventArgs elapsedEventArgs)
    {
      ViewHelper.ExecuteOnGuiThread(CloseRegistration);
    }

    /// <summary>
    /// Disposes the timer so it cannot fire again, then stores the registration and user. Clearing
    /// IsWaitingForActivation ends any polling; the window is then closed, RegisterProgram's wait
    /// is cancelled, and the completion command runs last.
    /// </summary>
    public static void CloseRegistration()
    {
      if (RegistrationViewModel.Instance.CloseTimer != null)
      {
        RegistrationViewModel.Instance.CloseTimer.Elapsed -= CloseTimerOnElapsed;
        RegistrationViewModel.Instance.CloseTimer.Stop();
        RegistrationViewModel.Instance.CloseTimer.Close();
        RegistrationViewModel.Instance.CloseTimer = null;
      }

      // Store Email and Version in registration
      RegistrationApi.StoreRegistration();
      RegistrationApi.UpdateOrRegisterUser(RegistrationViewModel.Instance.User);

      RegistrationViewModel.Instance.IsWaitingForActivation = false;
      _registrationWindow?.Close();
      _registerProgramCts?.Cancel();

      ExecuteRegistrationCompleteCommand();
    }

    /// <summary>
    /// Passes Success to the command and clears the command after execution. If CanExecute returns
    /// false, the command is kept for a later call.
    /// </summary>
    private static void ExecuteRegistrationCompleteCommand()
    {
      if (RegistrationCompleteCommand == null
        || !RegistrationCompleteCommand.CanExecute(RegistrationViewModel.Instance.Success)) return;
      RegistrationCompleteCommand.Execute(RegistrationViewModel.Instance.Success);
      RegistrationCompleteCommand = null;
    }

    /// <summary>
    /// Throws ArgumentException for the first missing value, in the order shown. Resource checks
    /// run only when a WPF Application exists. A key that is absent makes FindResource throw its
    /// own exception, while a found value that is blank or not a string gives ArgumentException.
    /// </summary>
    private static void CheckModelParameter()
    {
      if (RegistrationViewModel.Instance == null)
      {
        throw new ArgumentException("model - is null");
      }
      if (RegistrationViewModel.Instance.CultureInfo == null)
      {
        throw new ArgumentException("CultureInfo is null");
      }
      if (RegistrationViewModel.Instance.AppInformation == null)
      {
        throw new ArgumentException("AppInformation - is null");
      }
      if (string.IsNullOrWhiteSpace(RegistrationViewModel.Instance.AppInformation.AppName))
      {
        throw new ArgumentException("AppInformation - AppName is missing");
      }
      if (RegistrationViewModel.Instance.AppInformation.Features == null)
      {
        throw new ArgumentException("Features - Name is missing");
      }
      if (string.IsNullOrWhiteSpace(RegistrationViewModel.Instance.AppInformation.Version))
      {
        throw new ArgumentException("AppInformation - Version is missing");
      }
      if (string.IsNullOrWhiteSpace(RegistrationViewModel.Instance.AppInformation.Affiliate))
      {
        throw new ArgumentException("AppInformation - Affiliate is missing");
      }
      if (string.IsNullOrWhiteSpace(RegistrationViewModel.Instance.AppInformation.AppId))
      {
        throw new ArgumentException("AppInformation - AppId is missing");
      }
      if (string.IsNullOrWhiteSpace(RegistrationViewModel.Instance.AppInformation.Title))
      {
        throw new ArgumentException("AppInformation - Title is missing");
      }
      if (Application.Current == null) return;
      if (string.IsNullOrWhiteSpace(Application.Current.FindResource("LocalizedInformation.PrivacyPolicyUrl") as string))
      {
        throw new ArgumentException("PrivacyPolicyUrl Resource is missing");
      }
      if (string.IsNullOrWhiteSpace(Application.Current.FindResource("LocalizedInformation.TermsUrl") as string))
      {
        throw new ArgumentException("TermsUrl Resource is missing");
      }
      if (string.IsNullOrWhiteSpace(Application.Current.FindResource("LocalizedInformation.ContactUrl") as string))
      {
        throw new ArgumentException("ContactUrl Resource is missing");
      }
    }
  }
}
