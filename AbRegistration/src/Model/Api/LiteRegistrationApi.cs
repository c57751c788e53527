/*
 * Answers lite-registration questions for a program and updates its record: whether the app's
 * features require it, whether an offline unlock key matches, whether an activated record exists
 * for the app's current major version, and whether an activation link was sent recently. Program
 * records come from RegistrationApi.GetProgramById, and the methods that change a record's
 * LiteRegistration call RegistrationApi.StoreRegistration afterwards. A send date of
 * DateTime.MinValue marks a record whose link was never sent or was reset.
 */
using System;
using System.Linq;
using System.Net.Http;
using AbApi.Model.Api;
using AbApi.Model.DataTransferObjects;
using AbCommons.Helper;
using AbCommons.Models;

namespace AbRegistration.Model.Api
{
  public static class LiteRegistrationApi
  {
    public static bool NeedLiteRegistration(AppInformation appInformation)
    {
      if (appInformation == null || appInformation.Features == null)
      {
        throw new ArgumentException("parameter: appInformation not valid. Is null or Features is null");
      }

      return appInformation.Features.LiteRegistration;
    }

    /// <summary>
    /// The key is scored by summing GetValueOfChar over its characters. It is accepted if that
    /// total equals GetDigitSum of the program name or of a fixed name. Example: name "AB" gives 50
    /// (see GetDigitSum), so key "B1" (4 + 1 = 5) fails while any key scoring 50 passes.
    /// </summary>
    public static bool ValidateProgramByKey(string name, string key)
    {
      if (string.IsNullOrWhiteSpace(name))
      {
        return false;
      }
      if (string.IsNullOrWhiteSpace(key))
      {
        return false;
      }

      int keyValue = key.Sum(t => GetValueOfChar(t));

      return keyValue == GetDigitSum(name) || keyValue == GetDigitSum("Obrotia");
    }

    public static bool HasLiteReg(AppInformation appInformation)
    {
      if (appInformation == null || string.IsNullOrWhiteSpace(appInformation.AppId) ||
          string.IsNullOrWhiteSpace(appInformation.Version))
      {
        return false;
      }

      Program program = RegistrationApi.GetProgramById(appInformation.AppId);

      if (program == null || program.LiteRegistration == null)
      {
        return false;
      }

      // Activated alone is not enough: the stored version's major part must equal the app's
      // current major version, so a record from another major release does not count.
      return program.LiteRegistration.Activated 
        && program.LiteRegistration.Version.Major == ApplicationHelper.GetMajorVersion(appInformation);
    }

    public static bool WasActivationLinkSendForProgram(string appId, int days = 14)
    {
      Program program = RegistrationApi.GetProgramById(appId);
      if (program == null)
      {
        return false;
      }

      // -1 means no send date is recorded. Otherwise whole days are truncated, so a link sent 14.9
      // days ago counts as 14 and still passes the default limit of 14.
      int daysSinceActivationLinkWasSend = ActivationLinkWasSendForProgram(program);
      if (daysSinceActivationLinkWasSend == -1 || daysSinceActivationLinkWasSend > days)
      {
        return false;
      }

      return true;
    }

    public static bool ResetActivationLinkDateForProgram(string appId)
    {
      Program program = RegistrationApi.GetProgramById(appId);
      if (program == null)
      {
        return false;
      }

      program.LiteRegistration = program.LiteRegistration ?? new LiteRegistration();
      // MinValue is the value ActivationLinkWasSendForProgram treats as never sent.
      program.LiteRegistration.ActivationLinkSend = DateTime.MinValue;
      program.LiteRegistration.Activated = false;


      RegistrationApi.StoreRegistration();
      return true;
    }

    public static bool MarkLiteRegistrationForProgram(AppInformation appInformation)
    {
      Program program = RegistrationApi.GetProgramById(appInformation.AppId);
      if (program == null)
      {
        return false;
      }

      var version = RegistrationApi.GetRegisteredVersionForProgram(appInformation, program);

      program.LiteRegistration = program.LiteRegistration ?? new LiteRegistration();
      program.LiteRegistration.Version = version;
      program.LiteRegistration.Activated = true;
      RegistrationApi.StoreRegistration();
      return true;
    }

    private static int ActivationLinkWasSendForProgram(Program program)
    {
      if (program == null || program.LiteRegistration == null ||
          program.LiteRegistration.ActivationLinkSend == DateTime.MinValue)
      {
        return -1;
      }

      // The cast truncates toward zero, so anything under one full day yields 0.
      return (int) (DateTime.Now - program.LiteRegistration.ActivationLinkSend).TotalDays;
    }

    /// <summary>
    /// Subtracts 65, the code of 'A', from each character and sums the results, then raises totals
    /// below 10 to 50. Example: "AB" gives 0 + 1 = 1, which becomes 50. Characters below 'A', such
    /// as spaces, contribute negative amounts.
    /// </summary>
    private static int GetDigitSum(string s)
    {
      int iSum = s.Sum(t => t - 65);
      if (iSum < 10)
      {
        iSum = 50;
      }

      return iSum;
    }

    /// <summary>
    /// Maps 'i' or 'I' to 1, digits to their value, and '-', space and '_' to 0. Any other
    /// character scores four times its offset from 'A', so 'B' scores 4 and 'a' scores 128.
    /// </summary>
    private static int GetValueOfChar(char ch)
    {
      if (ch == 'i' || ch == 'I')
      {
        return 1;
      }

      if (ch >= '1' && ch <= '9' || ch == '0')
      {
        return int.Parse(ch.ToString());
      }

      if (ch == '-' || ch == ' ' || ch == '_')
      {
        return 0;
      }

      return (ch - 65)*4;
    }
  }
}
