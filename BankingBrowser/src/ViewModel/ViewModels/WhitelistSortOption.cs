namespace BankingBrowser.ViewModel.ViewModels;

/// <summary>
/// Represents a single item in the Whitelist sort mode dropdown selection list.
/// </summary>
public sealed class WhitelistSortOption
{
    /// <summary>
    /// Gets the index value representing a specific whitelist sort option.
    /// </summary>
    public int Index { get; }

    /// <summary>
    /// Initializes a new instance of the WhitelistSortOption class.
    /// </summary>
    /// <param name="index">The integer index value representing the sort option.</param>
    public WhitelistSortOption(int index)
    {
        Index = index;
    }
}
