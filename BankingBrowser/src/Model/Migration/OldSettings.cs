/*
 * Data-contract shape of the pre-schema settings file, deserialized so its values can be carried
 * into the new settings. Every member without an explicit Name is matched by its exact property
 * name, so renaming a property here stops that value from being read.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BankingBrowser.Model.Migration
{
    /// <summary>
    /// The settings file of the versions before the schema (format v1–v8), as
    /// SettingsMigrationService reads it: the base settings keep their names, the lists are
    /// "favorites" and "whiteList".
    /// </summary>
    [DataContract]
    public class OldSettings
    {
        [DataMember] public string Language { get; set; }
        [DataMember] public bool IsAutomaticUpdateEnabled { get; set; }
        /// <summary>
        /// The window geometry values are plain doubles, so a key missing from the old file reads
        /// as 0 here, not as null.
        /// </summary>
        [DataMember] public double MainWindowWidth { get; set; }
        [DataMember] public double MainWindowHeight { get; set; }
        [DataMember] public double MainWindowLeft { get; set; }
        [DataMember] public double MainWindowTop { get; set; }
        [DataMember] public bool IsMainWindowMaximized { get; set; }
        [DataMember] public bool IsExpired { get; set; }
        [DataMember] public bool ReplaceSettingsOnRestart { get; set; }

        /// <summary>
        /// The browser options follow; each boolean reads as false when its key is absent.
        /// </summary>
        [DataMember] public bool PopupDownloadWindowOnNewDownload { get; set; }
        [DataMember] public bool UseConnectionTimeout { get; set; }
        [DataMember] public bool BlockPopUps { get; set; }
        [DataMember] public bool CreateTabInsteadOfPopups { get; set; }
        [DataMember] public bool AllowUnsecureCertificate { get; set; }
        [DataMember] public bool UseSearchEngineOn404 { get; set; }
        [DataMember] public bool RandomizeUserAgent { get; set; }
        [DataMember] public bool ShowToolTips { get; set; }
        [DataMember] public bool CreateNewTabOnFavoriteClick { get; set; }
        [DataMember] public string DefaultSearchEngineUrl { get; set; }
        [DataMember] public string DefaultSearchEngineReplacer { get; set; }
        [DataMember] public bool AlwaysAskForDownloadLocation { get; set; }
        [DataMember] public string DefaultDownloadLocation { get; set; }
        [DataMember] public string BackgroundImagePath { get; set; }
        [DataMember] public string StartupPageUrl { get; set; }

        /// <summary>
        /// The lists have no initializer, so either one is null when its key is absent from the old
        /// file.
        /// </summary>
        [DataMember(Name = "favorites")] public List<OldFavoriteEntry> Favorites { get; set; }
        [DataMember(Name = "whiteList")] public List<OldWhitelistEntry> WhiteList { get; set; }
    }
}
