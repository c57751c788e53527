// Stand-in for the maker's AbCommons library (not served by any registry): small helpers that the
// libraries call.
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using System.Windows;
using AbCommons.Models;

namespace AbCommons.Helper
{
    public static class DebugHelper
    {
        /// <summary>Runs the task without waiting; a failure is written to the debug output.</summary>
        public static async void FireAndForget(Task task)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine(ex);
            }
        }

        public static bool IsDesignTime()
        {
            return DesignerProperties.GetIsInDesignMode(new DependencyObject());
        }
    }

    public static class ViewHelper
    {
        /// <summary>Runs the action on the UI thread, or at once where there is no application.</summary>
        public static void ExecuteOnGuiThread(Action action)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                action();
                return;
            }

            dispatcher.Invoke(action);
        }
    }

    public static class ApplicationHelper
    {
        public static int GetMajorVersion(AppInformation appInformation)
        {
            return new Version(appInformation.Version).Major;
        }
    }
}
