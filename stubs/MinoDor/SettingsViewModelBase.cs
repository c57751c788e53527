// Stand-in for the maker's MinoDor library (not served by any registry): the base of a settings
// panel, with its language section.
using System.Collections.Generic;
using AbCommons.Models;
using AbCommons.ViewModels;
using AbLanguage;
using AbLanguage.Model;
using AbLog.Commons.Interfaces;
using MinoDor.Model;

namespace MinoDor.Model
{
    /// <summary>How a settings panel exports and imports its file; the panel's defaults when null.</summary>
    public class SettingsExportImportConfiguration
    {
    }
}

namespace MinoDor.ViewModel.ViewModels.Settings
{
    public abstract class SettingsViewModelBase : BaseViewModel
    {
        protected readonly Language _language;
        private readonly BaseSettings _baseSettings;

        protected SettingsViewModelBase(AppInformation appInformation, BaseSettings settings, IAbLog logger,
            Language language, string userEmail, SettingsExportImportConfiguration configuration = null)
        {
            AppInformation = appInformation;
            _baseSettings = settings;
            _language = language;
            UserEmail = userEmail;
        }

        public AppInformation AppInformation { get; }

        public string UserEmail { get; }

        public IReadOnlyList<LanguageMeta> Languages => _language?.Languages;

        /// <summary>The language section: picking one changes the program's language and saves it.</summary>
        public LanguageMeta SelectedLanguage
        {
            get => _language?.SelectedLanguage;
            set
            {
                if (_language == null || value == null || value == _language.SelectedLanguage)
                {
                    return;
                }

                _language.ChangeLanguage(value);
                _baseSettings.Language = value.LanguageName;
                _baseSettings.Save();
                InvokePropertyChanged();
            }
        }
    }
}
