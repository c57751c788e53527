// Stand-in for the maker's MinoDor library (not served by any registry): the application-wide
// log, language and application information that App fills at start. Not a WPF Application.
using AbCommons.Models;
using AbLanguage.Interface;
using AbLog.Commons.Interfaces;

namespace MinoDor
{
    public static class AbstractApplication
    {
        public static IAbLog Log { get; set; }
        public static AppInformation AppInformation { get; set; }
        public static ILanguage Language { get; set; }
    }
}
