namespace BankingBrowser.Services
{
    /// <summary>
    /// Result of inspecting a settings file before import.
    /// </summary>
    public sealed class ImportFileAnalysis
    {
        /// <summary>
        /// True only when the file was read and a numeric Version was found; the other fields are
        /// valid only then.
        /// </summary>
        public bool IsAnalyzable { get; set; }

        public bool IsLegacyFormat { get; set; }

        public double Version { get; set; }

        public int? SchemaVersion { get; set; }

        /// <summary>
        /// Holds either a resource key (MissingVersionError) or readable text.
        /// </summary>
        public string ErrorMessage { get; set; }
    }
}
