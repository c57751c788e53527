/*
 * Four password-strength grades ordered from Weak (0) to VeryStrong (3).
 */
namespace BankingBrowser.Services
{
    public enum PasswordStrength
    {
        Weak,
        Medium,
        Strong,
        VeryStrong
    }
}
