/*
 * Tests the lite registration rules against a registration store kept in a temporary folder, plus
 * the timed re-enabling of the reset-password command. Each test instance points the static
 * RegistrationApi.StorePath at its own file before any call, and deletes the folder afterwards.
 * Because of this, registrations from one test never reach another. The tests register a program
 * first, then edit the stored program object directly to reach the date and version cases.
 */
using System;
using System.Threading.Tasks;
using AbApi.Model.Api;
using AbCommons.Models;
using AbCommons.Models.Enums;
using AbRegistration.Model.Api;
using AbRegistration.ViewModel.Commands;
using Xunit;
using LiteRegistrationApi = AbRegistration.Model.Api.LiteRegistrationApi;

namespace BankingBrowser.Tests
{
    /// <summary>The lite registration's local rules over the registration store in a temporary folder.</summary>
    public sealed class LiteRegistrationApiTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets a fresh folder.
        /// </summary>
        private readonly TempFolder _folder = new TempFolder();
        private readonly AppInformation _app = TestApp.Info(Purpose.Trial);

        public LiteRegistrationApiTests()
        {
            // StorePath is static, so it has to be set before the first registry call of every
            // test.
            RegistrationApi.StorePath = _folder.File("registration.json");
        }

        public void Dispose() => _folder.Dispose();

        [Fact]
        public void The_program_information_says_whether_a_registration_is_needed()
        {
            _app.Features.LiteRegistration = true;
            Assert.True(LiteRegistrationApi.NeedLiteRegistration(_app));
            // A missing Features object is an argument error, not a false answer.
            Assert.Throws<ArgumentException>(() => LiteRegistrationApi.NeedLiteRegistration(new AppInformation { Features = null }));
        }

        [Fact]
        public void A_registration_counts_for_its_major_version_only()
        {
            RegistrationApi.RegisterProgram(_app);
            // Registering the program alone does not mark a lite registration.
            Assert.False(LiteRegistrationApi.HasLiteReg(_app));

            Assert.True(LiteRegistrationApi.MarkLiteRegistrationForProgram(_app));
            Assert.True(LiteRegistrationApi.HasLiteReg(_app));

            // Assigning the path again runs its setter once more before the version checks.
            RegistrationApi.StorePath = RegistrationApi.StorePath;
            _app.Version = "9.7.1";
            // A version with the same major number as the registered one still counts; a new major
            // version such as 10.0.0 does not.
            Assert.True(LiteRegistrationApi.HasLiteReg(_app));
            _app.Version = "10.0.0";
            Assert.False(LiteRegistrationApi.HasLiteReg(_app));
        }

        [Fact]
        public void An_activation_link_is_awaited_for_14_days_and_a_reset_forgets_it()
        {
            RegistrationApi.RegisterProgram(_app);
            Assert.False(LiteRegistrationApi.WasActivationLinkSendForProgram(_app.AppId));

            // The returned program object is edited in place, and the API sees those edits without
            // a save.
            var program = RegistrationApi.GetProgramById(_app.AppId);
            // 14 days and one hour ago is still inside the waiting window; 15 days and one hour
            // ago is outside it.
            program.LiteRegistration.ActivationLinkSend = DateTime.Now.AddDays(-14).AddHours(-1);
            Assert.True(LiteRegistrationApi.WasActivationLinkSendForProgram(_app.AppId));
            program.LiteRegistration.ActivationLinkSend = DateTime.Now.AddDays(-15).AddHours(-1);
            Assert.False(LiteRegistrationApi.WasActivationLinkSendForProgram(_app.AppId));

            program.LiteRegistration.ActivationLinkSend = DateTime.Now;
            program.LiteRegistration.Activated = true;
            // For a known program, a reset clears both the send date and the Activated flag and
            // reports true.
            Assert.True(LiteRegistrationApi.ResetActivationLinkDateForProgram(_app.AppId));
            Assert.False(LiteRegistrationApi.WasActivationLinkSendForProgram(_app.AppId));
            Assert.False(RegistrationApi.GetProgramById(_app.AppId).LiteRegistration.Activated);
            // An unknown program id gives false.
            Assert.False(LiteRegistrationApi.ResetActivationLinkDateForProgram("unknown"));

            program.LiteRegistration = null;
            // A program with no lite registration data can still be reset.
            Assert.True(LiteRegistrationApi.ResetActivationLinkDateForProgram(_app.AppId));
            Assert.False(LiteRegistrationApi.WasActivationLinkSendForProgram(_app.AppId));
        }

        [Theory]
        [InlineData("BankingBrowser", null)]
        [InlineData("BankingBrowser", "  ")]
        [InlineData("", "ABCD-1234")]
        [InlineData("BankingBrowser", "ABCD-1234")]
        public void Blank_and_wrong_unlock_codes_are_refused(string name, string key)
        {
            // A null or blank key, an empty program name and an unknown key are all refused.
            Assert.False(LiteRegistrationApi.ValidateProgramByKey(name, key));
        }
    }

    public class ResetPasswordCommandTests
    {
        [Fact]
        public async Task The_link_can_be_sent_again_once_the_time_has_passed()
        {
            var command = new ResetPasswordCommand();
            var enabledAgain = new TaskCompletionSource<bool>();
            // The handler completes the task only once the command reports that it can run again.
            command.CanExecuteChanged += (_, _) =>
            {
                if (command.CanExecute(null))
                {
                    enabledAgain.TrySetResult(true);
                }
            };

            // Sending a link disables the command at once.
            command.Execute("jane@example.com");

            Assert.False(command.CanExecute(null));
            // WhenAny returns whichever task finishes first, so the test fails if re-enabling
            // takes longer than ten seconds.
            Assert.Same(enabledAgain.Task, await Task.WhenAny(enabledAgain.Task, Task.Delay(10000)));
        }
    }
}
