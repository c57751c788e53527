using System.Globalization;
using System.Threading.Tasks;
using AbCommons.Models;
using AbCommons.Models.Enums;
using AbRegistration.ViewModel;
using StoreLicensing;

namespace AbRegistration
{
  /// <summary>
  /// The program's entry into the registration: composed once at start, it runs the lite
  /// registration and tells what kind of licence the program has.
  /// </summary>
  public static class AbRegistrationFacade
  {
    public static bool IsComposed { get; private set; }

    public static ApplicationType ApplicationType { get; private set; } = ApplicationType.Trial;

    /// <summary>Runs the registration for the program; true when it succeeded or was not needed.</summary>
    public static async Task<bool> ComposeAsync(AppInformation appInformation, CultureInfo cultureInfo)
    {
      bool registered = await RegistrationHelper.RegisterProgram(appInformation, cultureInfo);
      ApplicationType = GetApplicationType(appInformation.Purpose);
      IsComposed = true;
      return registered;
    }

    /// <summary>A store build is full once the store reports it paid; other builds follow their purpose.</summary>
    private static ApplicationType GetApplicationType(Purpose purpose)
    {
      if (purpose == Purpose.Store)
      {
        return StoreLicense.IsPaid ? ApplicationType.Full : ApplicationType.Trial;
      }

      return purpose == Purpose.Full ? ApplicationType.Full : ApplicationType.Trial;
    }
  }
}
