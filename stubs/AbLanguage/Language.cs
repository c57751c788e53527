// Stand-in for the maker's AbLanguage library (not served by any registry): the languages the
// program offers and the event raised when the user picks another one.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace AbLanguage.Model
{
    public class LanguageMeta
    {
        public LanguageMeta(string languageName, string displayName)
        {
            LanguageName = languageName;
            DisplayName = displayName;
        }

        /// <summary>The culture name, e.g. "en-US".</summary>
        public string LanguageName { get; }

        public string DisplayName { get; }

        public override string ToString() => DisplayName;
    }
}

namespace AbLanguage.Interface
{
    using AbLanguage.Model;

    public interface ILanguage
    {
        IReadOnlyList<LanguageMeta> Languages { get; }
        LanguageMeta SelectedLanguage { get; }
        event Action<LanguageMeta> LanguageChanged;
        void ChangeLanguage(LanguageMeta language);
    }
}

namespace AbLanguage
{
    using AbLanguage.Interface;
    using AbLanguage.Model;

    public class Language : ILanguage
    {
        public Language(IEnumerable<LanguageMeta> languages, string selectedLanguageName)
        {
            Languages = languages.ToList();
            SelectedLanguage = Languages.FirstOrDefault(l => l.LanguageName == selectedLanguageName) ?? Languages.First();
        }

        public IReadOnlyList<LanguageMeta> Languages { get; }

        public LanguageMeta SelectedLanguage { get; private set; }

        public event Action<LanguageMeta> LanguageChanged;

        /// <summary>Makes <paramref name="language"/> the UI culture and tells the listeners.</summary>
        public void ChangeLanguage(LanguageMeta language)
        {
            if (language == null || language == SelectedLanguage)
            {
                return;
            }

            SelectedLanguage = language;
            CultureInfo culture = new CultureInfo(language.LanguageName);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            LanguageChanged?.Invoke(language);
        }
    }
}
