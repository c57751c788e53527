/*
 * Turns the registration view model into the name of the view to show, for one-way bindings only.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace AbRegistration.ViewModel.Converter
{
  public class StateConverter : IValueConverter
  {
    private const string SuccessView = "SuccessView";
    private const string NoInternetView = "NoInternetView";
    private const string OnlineLiteRegView = "OnlineLiteRegView";
    private const string OfflineLiteRegView = "OfflineLiteRegView";
    private const string WaitingForActivation = "WaitingForActivation";

    /// <summary>
    /// Checks run in priority order: design time shows the online form, then Success, offline mode,
    /// NoInternet and waiting for activation are tried, and the online form is the fallback. So
    /// offline mode hides a NoInternet flag, and NoInternet hides waiting.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (AbCommons.Helper.DebugHelper.IsDesignTime())
      {
        return OnlineLiteRegView;
      }
      // A null value gets past this cast and fails the check below with ArgumentException; a value
      // of any other type throws InvalidCastException here.
      var model = (RegistrationViewModel)value;
      if (model == null)
      {
        throw new ArgumentException(value + " must ne a RegistrationViewModel!");
      }

      if (model.Success)
      {
        return SuccessView;
      }

      if (!model.UseOnlineLiteReg)
      {
        return OfflineLiteRegView;
      }

      if (model.NoInternet)
      {
        return NoInternetView;
      }

      if (model.IsWaitingForActivation)
      {
        return WaitingForActivation;
      }

      return OnlineLiteRegView;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
