// Stand-in for the maker's AbCommons library (not served by any registry): settings kept as a
// JSON file, with the members that the program's AppSettings inherits.
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using AbCommons.Models.Enums;

namespace AbCommons.Models
{
    public abstract class BaseSettings
    {
        private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions { WriteIndented = true };

        protected BaseSettings()
        {
        }

        protected BaseSettings(string path)
        {
            FilePath = path;
        }

        [JsonIgnore]
        public string FilePath { get; set; }

        public int Version { get; set; }
        public string Language { get; set; }
        public bool IsAutomaticUpdateEnabled { get; set; } = true;
        public double? MainWindowWidth { get; set; }
        public double? MainWindowHeight { get; set; }
        public double? MainWindowLeft { get; set; }
        public double? MainWindowTop { get; set; }
        public bool IsMainWindowMaximized { get; set; }
        public bool ReplaceSettingsOnRestart { get; set; }
        public bool IsFirstStart { get; set; } = true;
        public bool IsExpired { get; set; }
        public ApplicationType LastApplicationType { get; set; }
        public bool SubscriptionActivatedScreenShown { get; set; }

        /// <summary>Reads the settings file at <paramref name="path"/>; null when there is none.</summary>
        public static T Load<T>(string path) where T : BaseSettings
        {
            if (!File.Exists(path))
            {
                return null;
            }

            T settings = JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonOptions);
            if (settings != null)
            {
                settings.FilePath = path;
            }

            return settings;
        }

        /// <summary>Writes the settings to their file; settings without a file are not written.</summary>
        public virtual void Save()
        {
            if (string.IsNullOrWhiteSpace(FilePath))
            {
                return;
            }

            string directory = Path.GetDirectoryName(FilePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, GetType(), JsonOptions));
        }
    }
}
