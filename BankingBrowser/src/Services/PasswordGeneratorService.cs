using System;
using System.Security.Cryptography;
using System.Text;

namespace BankingBrowser.Services
{
    /// <summary>
    /// Builds random passwords from the selected character classes and rates password strength.
    /// </summary>
    public sealed class PasswordGeneratorService
    {
        private const string UppercaseChars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
        private const string LowercaseChars = "abcdefghijklmnopqrstuvwxyz";
        private const string DigitChars = "0123456789";
        private const string SpecialChars = "!@#$%^&*()-_=+[]{}|;:,.<>?";

        /// <summary>
        /// Generates a cryptographically secure random password.
        /// </summary>
        /// <param name="length">Length of the password (minimum 1)</param>
        /// <param name="includeUppercase">Whether to include uppercase letters</param>
        /// <param name="includeLowercase">Whether to include lowercase letters</param>
        /// <param name="includeDigits">Whether to include digits</param>
        /// <param name="includeSpecial">Whether to include special characters</param>
        /// <returns>The generated password</returns>
        /// <exception cref="ArgumentOutOfRangeException">If length is less than 1</exception>
        /// <exception cref="ArgumentException">If no character class is selected</exception>
        public string Generate(int length, bool includeUppercase, bool includeLowercase,
                               bool includeDigits, bool includeSpecial)
        {
            if (length < 1)
                throw new ArgumentOutOfRangeException(nameof(length));

            if (!includeUppercase && !includeLowercase && !includeDigits && !includeSpecial)
                throw new ArgumentException("At least one character class must be selected.");

            // Build character pool
            var pool = new StringBuilder();
            // Holds one guaranteed character from each selected class, in the fixed order upper,
            // lower, digit, special.
            var charClasses = new StringBuilder();
            if (includeUppercase)
            {
                pool.Append(UppercaseChars);
                charClasses.Append(GetRandomChar(UppercaseChars));
            }
            if (includeLowercase)
            {
                pool.Append(LowercaseChars);
                charClasses.Append(GetRandomChar(LowercaseChars));
            }
            if (includeDigits)
            {
                pool.Append(DigitChars);
                charClasses.Append(GetRandomChar(DigitChars));
            }
            if (includeSpecial)
            {
                pool.Append(SpecialChars);
                charClasses.Append(GetRandomChar(SpecialChars));
            }

            var poolStr = pool.ToString();
            // Positions after the guaranteed characters are filled from the combined pool of all
            // selected classes.
            var result = new char[length];

            // First, add at least one character from each selected class
            var classesStr = charClasses.ToString();
            // The guard against length matters when length is below the number of selected
            // classes. For example, length 2 with all four classes keeps only the upper and lower
            // picks.
            for (int i = 0; i < classesStr.Length && i < length; i++)
                result[i] = classesStr[i];

            // Fill the remaining positions with random chars from the full pool
            for (int i = classesStr.Length; i < length; i++)
                result[i] = GetRandomChar(poolStr);

            // Fisher-Yates shuffle to avoid predictable patterns
            using (var rng = new RNGCryptoServiceProvider())
            {
                // The shuffle moves the guaranteed characters out of their fixed leading
                // positions. j is always in the range 0..i.
                for (int i = result.Length - 1; i > 0; i--)
                {
                    int j = GetRandomInt(rng, i + 1);
                    var tmp = result[i];
                    result[i] = result[j];
                    result[j] = tmp;
                }
            }

            return new string(result);
        }

        /// <summary>
        /// Evaluates password strength based on length and character variety.
        /// </summary>
        public PasswordStrength EvaluateStrength(string password)
        {
            if (string.IsNullOrEmpty(password))
                return PasswordStrength.Weak;

            // The score runs from 0 to 7: three length steps plus four classes. For example,
            // "Abcdefgh1" (length 9) scores 1 + 3 = 4, which is Medium.
            int score = 0;
            if (password.Length >= 8) score++;
            if (password.Length >= 12) score++;
            if (password.Length >= 16) score++;

            bool hasUpper = false, hasLower = false, hasDigit = false, hasSpecial = false;
            foreach (var c in password)
            {
                // With else-if, each character counts toward one class only. Non-ASCII letters
                // count as upper or lower, and anything else, including a space, counts as
                // special.
                if (char.IsUpper(c)) hasUpper = true;
                else if (char.IsLower(c)) hasLower = true;
                else if (char.IsDigit(c)) hasDigit = true;
                else hasSpecial = true;
            }
            if (hasUpper) score++;
            if (hasLower) score++;
            if (hasDigit) score++;
            if (hasSpecial) score++;

            if (score <= 2) return PasswordStrength.Weak;
            if (score <= 4) return PasswordStrength.Medium;
            if (score <= 6) return PasswordStrength.Strong;
            return PasswordStrength.VeryStrong;
        }

        private static char GetRandomChar(string chars)
        {
            // A new provider is created and disposed on every call.
            using (var rng = new RNGCryptoServiceProvider())
            {
                return chars[GetRandomInt(rng, chars.Length)];
            }
        }

        private static int GetRandomInt(RNGCryptoServiceProvider rng, int maxExclusive)
        {
            var bytes = new byte[4];
            rng.GetBytes(bytes);
            // maxExclusive must be at least 1, or the modulo throws DivideByZeroException.
            return (int)(BitConverter.ToUInt32(bytes, 0) % (uint)maxExclusive);
        }
    }
}
