using System.Collections.Generic;

namespace BankingBrowser.Helpers
{
    /// <summary>The categories a trusted site can have; banks.json uses the same names.</summary>
    public static class WhitelistCategoryHelper
    {
        public static readonly IReadOnlyList<string> All = new[]
        {
            "Bank",
            "Payment",
            "Investment",
            "Insurance",
            "Shopping",
            "Other"
        };
    }
}
