/*
 * Shared helpers for the tests: a throwaway temp folder and a way to set the static application
 * information the program reads. Because that information is static, the assembly attribute below
 * turns off parallel test runs so that tests setting different purposes cannot interfere.
 */
using System;
using System.IO;
using AbCommons.Models;
using AbCommons.Models.Enums;
using MinoDor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BankingBrowser.Tests
{
    /// <summary>A temporary folder, removed at the end of the test.</summary>
    public sealed class TempFolder : IDisposable
    {
        public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "bb-tests-" + Guid.NewGuid().ToString("N"));

        public TempFolder()
        {
            Directory.CreateDirectory(Path);
        }

        /// <summary>
        /// Returns a path inside the folder; it does not create the file.
        /// </summary>
        public string File(string name) => System.IO.Path.Combine(Path, name);

        public void Dispose()
        {
            // A folder still in use is left behind rather than failing the test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }

    public static class TestApp
    {
        public static AppInformation Info(Purpose purpose) => new AppInformation
        {
            AppId = "BankingBrowser.Tests",
            AppName = "BankingBrowserTests",
            Title = "Banking Browser",
            Version = "9.1.0",
            Affiliate = "test",
            Purpose = purpose,
            Features = new Features()
        };

        /// <summary>Sets the application information that the program's code reads.</summary>
        public static void Use(Purpose purpose) => AbstractApplication.AppInformation = Info(purpose);
    }
}
