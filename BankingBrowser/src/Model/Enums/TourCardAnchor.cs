namespace BankingBrowser.Model.Enums
{
    /// <summary>Where the guided tour places its card for a step.</summary>
    public enum TourCardAnchor
    {
        Center,
        TopLeft,
        TopCenter,
        TopRight,
        BottomLeft,
        BottomCenter,
        BottomRight
    }
}
