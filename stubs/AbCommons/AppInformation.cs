// Stand-in for the maker's AbCommons library (not served by any registry): the application
// information that the program builds at start and the libraries read.
namespace AbCommons.Models.Enums
{
    public enum Purpose
    {
        Full,
        Trial,
        Chip,
        Store
    }

    public enum ApplicationType
    {
        Full,
        Trial
    }
}

namespace AbCommons.Models
{
    using AbCommons.Models.Enums;

    public class Features
    {
        public bool LoginEnabled { get; set; }
        public bool LiteRegistration { get; set; }
    }

    public class AppInformation
    {
        public string AppId { get; set; }
        public string AppName { get; set; }
        public string Title { get; set; }
        public string Version { get; set; }
        public string Affiliate { get; set; }
        public Purpose Purpose { get; set; }
        public Features Features { get; set; } = new Features();
    }
}
