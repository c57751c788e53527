/*
 * Holds a migration outcome: a success flag, the migrated settings and an error message.
 */
namespace BankingBrowser.Model.Migration
{
    public class MigrationResult
    {
        public bool Success { get; set; }
        public AppSettings MigratedSettings { get; set; }
        public string ErrorMessage { get; set; }
    }
}
