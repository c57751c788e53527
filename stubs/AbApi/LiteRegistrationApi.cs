// Stand-in for the registration server of the maker's AbApi library, which cannot be reached
// from here: it never reports the user in the newsletter or the program activated, and the
// activation link it "sends" goes nowhere.
using System;
using System.Globalization;
using System.Threading.Tasks;
using AbApi.Model.DataTransferObjects;
using AbCommons.Models;

namespace AbApi.Model.Api
{
    public static class LiteRegistrationApi
    {
        public static Task<bool> IsUserInNewsletter(string email, AppInformation appInformation, CultureInfo cultureInfo)
        {
            return Task.FromResult(false);
        }

        public static Task<bool> IsApplicationActivatedForUser(string email, AppInformation appInformation, CultureInfo cultureInfo)
        {
            return Task.FromResult(false);
        }

        public static Task<LiteRegistration> SendActivationLink(User user, AppInformation appInformation,
            CultureInfo cultureInfo, Program program)
        {
            return Task.FromResult(new LiteRegistration
            {
                Version = program.LiteRegistration?.Version,
                Activated = false,
                ActivationLinkSend = DateTime.Now
            });
        }
    }
}
