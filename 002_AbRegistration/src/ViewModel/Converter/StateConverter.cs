using System;
using System.Globalization;
using System.Windows.Data;

namespace AbRegistration.ViewModel.Converter
{
  public class StateConverter : IValueConverter
  {
    private const string SuccessView = "SuccessView";
    private const string NoInternetView = "NoInternetView";
    private const string OnlineLitRegView = "OnlineLitRegView";
    private const string OfflineLitRegView = "OfflineLitRegView";
    private const string WaitingForActivation = "WaitingForActivation";

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
      if (AbCommons.Helper.DebugHelper.IsDesignTime())
      {
        return OnlineLitRegView;
      }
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
        return OfflineLitRegView;
      }

      if (model.NoInternet)
      {
        return NoInternetView;
      }

      if (model.IsWatingForActivation)
      {
        return WaitingForActivation;
      }

      return OnlineLitRegView;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
      throw new NotSupportedException();
    }
  }
}
