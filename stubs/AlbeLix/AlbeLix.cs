// Stand-in for the maker's AlbeLix helper library (not served by any registry): the clock, the
// argument guard and the internet check that CynoRia calls.
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Threading.Tasks;

namespace AlbeLix.Helpers
{
    public static class DateTimeProvider
    {
        public static DateTime UtcNow => DateTime.UtcNow;
    }

    public static class Guard
    {
        public static void ThrowIfNull(object value, string parameterName)
        {
            if (value == null)
            {
                throw new ArgumentNullException(parameterName);
            }
        }
    }
}

namespace AlbeLix.Interfaces
{
    public interface IInternetHelper
    {
        Task<bool> IsOnline();
    }
}

namespace AlbeLix
{
    using AlbeLix.Interfaces;

    /// <summary>Online when a network interface is up.</summary>
    public sealed class InternetHelper : IInternetHelper
    {
        public Task<bool> IsOnline()
        {
            return Task.FromResult(NetworkInterface.GetIsNetworkAvailable());
        }
    }
}
