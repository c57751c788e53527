/*
 * Shows the lite registration and passes the user's choices to RegistrationHelper and the shared
 * RegistrationViewModel. Each property change of the model queues ShowState, which shows the one
 * child of StatesHost whose name the converter returns and shows the busy indicator while a check
 * runs. Every close goes through RegistrationHelper.CloseRegistration, and _ending lets the close
 * that it triggers pass.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Navigation;
using AbRegistration.ViewModel;
using AbRegistration.ViewModel.Converter;

namespace AbRegistration.View.Windows
{
  /// <summary>
  /// The lite registration: shows the one state of RegistrationViewModel.Instance that the
  /// StateConverter names, with the controls that state needs.
  /// </summary>
  public partial class RegistrationWindow : Window
  {
    private readonly StateConverter _stateConverter = new StateConverter();
    /// <summary>
    /// Set on the first close, so the second close, which CloseRegistration triggers, is let
    /// through instead of being held back again.
    /// </summary>
    private bool _ending;

    public RegistrationWindow()
    {
      InitializeComponent();
      DataContext = RegistrationViewModel.Instance;
      RegistrationViewModel.Instance.PropertyChanged += OnModelPropertyChanged;
      Closing += OnClosing;
      // The model outlives this window, so without this unsubscribe it would keep calling
      // ShowState on a closed window.
      Closed += (_, _) => RegistrationViewModel.Instance.PropertyChanged -= OnModelPropertyChanged;
      ShowState();
    }

    private void OnModelPropertyChanged(object sender, PropertyChangedEventArgs e)
    {
      // BeginInvoke runs ShowState on the window's thread, whatever thread raised the change.
      Dispatcher.BeginInvoke(new Action(ShowState));
    }

    private void ShowState()
    {
      var state = (string)_stateConverter.Convert(RegistrationViewModel.Instance, typeof(string), null, CultureInfo.CurrentCulture);
      foreach (UIElement view in StatesHost.Children)
      {
        // Every child of StatesHost must be a FrameworkElement, or this cast throws.
        view.Visibility = ((FrameworkElement)view).Name == state ? Visibility.Visible : Visibility.Collapsed;
      }

      // The indicator is visible while IsChecking is above zero.
      BusyIndicator.Visibility = RegistrationViewModel.Instance.IsChecking > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Any close goes through the registration's own end, as the Close button does: the first
    /// close is held back and RegistrationHelper.CloseRegistration, which closes this window
    /// again, runs instead.
    /// </summary>
    private void OnClosing(object sender, CancelEventArgs e)
    {
      if (_ending)
      {
        return;
      }

      _ending = true;
      e.Cancel = true;
      Dispatcher.BeginInvoke(new Action(RegistrationHelper.CloseRegistration));
    }

    private async void OnRegisterOnlineClick(object sender, RoutedEventArgs e)
    {
      await RegistrationHelper.RegisterProgramOnline();
    }

    private async void OnRegisterOfflineClick(object sender, RoutedEventArgs e)
    {
      // Hidden first, so the message from an earlier failed try does not stay up during this one.
      InvalidCodeText.Visibility = Visibility.Collapsed;
      if (!await RegistrationHelper.RegisterProgramOffline())
      {
        InvalidCodeText.Visibility = Visibility.Visible;
      }
    }

    private void OnUseUnlockCodeClick(object sender, RoutedEventArgs e)
    {
      RegistrationViewModel.Instance.NoInternet = false;
      RegistrationViewModel.Instance.UseOnlineLiteReg = false;
    }

    private void OnUseOnlineClick(object sender, RoutedEventArgs e)
    {
      RegistrationViewModel.Instance.UseOnlineLiteReg = true;
    }

    private async void OnResendClick(object sender, RoutedEventArgs e)
    {
      await RegistrationHelper.ResendActivationLink();
    }

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
      RegistrationHelper.ResetActivationRequest();
    }

    private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
      // UseShellExecute lets the shell open the link in the default browser, because starting a
      // URL without it fails on .NET Core. Handled keeps the Hyperlink from navigating by itself.
      Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
      e.Handled = true;
    }
  }
}
