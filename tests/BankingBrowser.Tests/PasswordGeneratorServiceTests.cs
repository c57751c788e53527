/*
 * Tests random password generation and the strength rating. Generate takes a length and four class
 * switches, and the third switch selects digits. Every chosen class must appear whenever the
 * length allows it. EvaluateStrength rates length together with the number of classes.
 */
using System;
using System.Linq;
using BankingBrowser.Services;
using Xunit;

namespace BankingBrowser.Tests
{
    public class PasswordGeneratorServiceTests
    {
        private readonly PasswordGeneratorService _service = new PasswordGeneratorService();

        [Fact]
        public void A_password_has_the_length_and_one_of_each_chosen_class()
        {
            // Generation is random, so the check is repeated to catch a class that is only
            // sometimes missing.
            for (int i = 0; i < 50; i++)
            {
                string password = _service.Generate(8, true, true, true, true);
                Assert.Equal(8, password.Length);
                Assert.Contains(password, char.IsUpper);
                Assert.Contains(password, char.IsLower);
                Assert.Contains(password, char.IsDigit);
                Assert.Contains(password, c => !char.IsLetterOrDigit(c));
            }

            Assert.All(_service.Generate(40, false, false, true, false), c => Assert.True(char.IsDigit(c)));
            // With length 2 and four classes the length still wins, even though not every class
            // can appear.
            Assert.Equal(2, _service.Generate(2, true, true, true, true).Length);
        }

        [Fact]
        public void Bad_options_are_refused()
        {
            Assert.Throws<ArgumentOutOfRangeException>(() => _service.Generate(0, true, true, true, true));
            // A length of zero is out of range, and choosing no class at all is an argument error.
            Assert.Throws<ArgumentException>(() => _service.Generate(12, false, false, false, false));
        }

        /// <summary>
        /// Nine characters with three classes rate Medium, thirteen with four rate Strong, and
        /// seventeen with four rate VeryStrong; null and short input are Weak.
        /// </summary>
        [Theory]
        [InlineData(null, PasswordStrength.Weak)]
        [InlineData("abc", PasswordStrength.Weak)]
        [InlineData("Abcdefgh1", PasswordStrength.Medium)]
        [InlineData("Abcdefghijk1!", PasswordStrength.Strong)]
        [InlineData("Abcdefghijklmno1!", PasswordStrength.VeryStrong)]
        public void Strength_counts_length_and_classes(string password, PasswordStrength strength)
        {
            Assert.Equal(strength, _service.EvaluateStrength(password));
        }
    }
}
