using BankingBrowser.Model.Enums;

namespace BankingBrowser.Model
{
    /// <summary>One step of the guided tour; its texts are filled from the resources.</summary>
    public sealed class GuidedTourStep
    {
        public string TitleKey { get; set; }
        public string DescriptionKey { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public TourCardAnchor CardAnchor { get; set; }
        /// <summary>Name of the main window element to highlight, if any.</summary>
        public string HighlightTarget { get; set; }
        /// <summary>The panel the tour opens for this step, if any.</summary>
        public MainWindowView? NavigateTo { get; set; }
    }
}
