/*
 * How the address bar marks the current page: as internal, secure or insecure.
 */
namespace BankingBrowser.Model.Enums
{
    public enum AddressBarSecurityState
    {
        Internal,
        Secure,
        Insecure
    }
}
