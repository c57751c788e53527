// Stand-in for the maker's AbApi library (not served by any registry): the registered programs
// and the user, kept in a local JSON store. Tracking sends nothing.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using AbApi.Model.DataTransferObjects;
using AbCommons.Models;

namespace AbApi.Model.Api
{
    public static class RegistrationApi
    {
        private sealed class Store
        {
            public User User { get; set; }
            public List<Program> Programs { get; set; } = new List<Program>();
        }

        private static readonly object Lock = new object();
        private static string _storePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AbRegistration", "registration.json");
        private static Store _store;

        /// <summary>The store file; setting it drops what was read from the previous one.</summary>
        public static string StorePath
        {
            get => _storePath;
            set
            {
                lock (Lock)
                {
                    _storePath = value;
                    _store = null;
                }
            }
        }

        private static Store Current
        {
            get
            {
                if (_store == null)
                {
                    _store = File.Exists(_storePath)
                        ? JsonSerializer.Deserialize<Store>(File.ReadAllText(_storePath)) ?? new Store()
                        : new Store();
                }

                return _store;
            }
        }

        public static void RegisterProgram(AppInformation appInformation)
        {
            lock (Lock)
            {
                if (Current.Programs.Any(p => p.Id == appInformation.AppId))
                {
                    return;
                }

                Current.Programs.Add(new Program
                {
                    Id = appInformation.AppId,
                    Name = appInformation.AppName,
                    LiteRegistration = new LiteRegistration()
                });
                Save();
            }
        }

        public static Program GetProgramById(string appId)
        {
            lock (Lock)
            {
                return Current.Programs.FirstOrDefault(p => p.Id == appId);
            }
        }

        public static Version GetRegisteredVersionForProgram(AppInformation appInformation, Program program)
        {
            return new Version(appInformation.Version);
        }

        public static User GetUser()
        {
            lock (Lock)
            {
                return Current.User ??= new User();
            }
        }

        public static bool HasLocalEmail()
        {
            return !string.IsNullOrWhiteSpace(GetUser().Email);
        }

        public static void UpdateOrRegisterUser(User user)
        {
            lock (Lock)
            {
                Current.User = user;
                Save();
            }
        }

        public static void StoreRegistration()
        {
            lock (Lock)
            {
                Save();
            }
        }

        /// <summary>Usage tracking: nothing is sent from this stand-in.</summary>
        public static Task TrackPrograms(AppInformation appInformation, CultureInfo cultureInfo)
        {
            return Task.CompletedTask;
        }

        private static void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_storePath));
            File.WriteAllText(_storePath, JsonSerializer.Serialize(Current));
        }
    }
}
