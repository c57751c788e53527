using AbCommons.Models.Enums;

namespace AbRegistration
{
    /// <summary>
    /// The program's entry into the registration: composed once at start, it tells what kind of
    /// licence the registration found.
    /// </summary>
    public static class AbRegistrationFacade
    {
        public static bool IsComposed { get; private set; }

        public static ApplicationType ApplicationType { get; private set; } = ApplicationType.Trial;
    }
}
