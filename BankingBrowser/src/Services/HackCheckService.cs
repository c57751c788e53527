/*
 * Looks up an e-mail address against a breach-lookup web API and turns every outcome into an
 * HibpResult value instead of throwing. CheckEmailAsync first checks the address with
 * IsValidEmail. It then sends a GET to the base URL with the escaped address appended and maps the
 * status code to a result kind. Only on a success status does it read the body and pass it to
 * ParseBreaches, which builds BreachInfo objects whose computed properties format the raw fields
 * for display. Each service instance creates one HttpClient with a fixed user agent and timeout,
 * and all its calls share it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using AbLog.Commons.Interfaces;

namespace BankingBrowser.Services
{
    public sealed class HackCheckService
    {
        private const string ApiBaseUrl = "https://hackcheck.example/api/v1/breachedaccount/";
        private const string UserAgent = "BankingBrowser 9.0.0";

        private readonly IAbLog _log;
        private readonly HttpClient _httpClient;
        private readonly string _apiBaseUrl;

        /// <summary>
        /// apiBaseUrl defaults to the built-in endpoint. CheckEmailAsync concatenates the escaped
        /// address directly onto it, so a replacement value must already end with the path
        /// separator.
        /// </summary>
        public HackCheckService(IAbLog log, string apiBaseUrl = ApiBaseUrl)
        {
            _log = log;
            _apiBaseUrl = apiBaseUrl;
            _httpClient = new HttpClient();
            _httpClient.DefaultRequestHeaders.Add("User-Agent", UserAgent);
            // A request running longer than 20 seconds is cancelled, which surfaces as
            // TaskCanceledException and is reported as ServiceUnavailable.
            _httpClient.Timeout = TimeSpan.FromSeconds(20);
        }

        public async Task<HibpResult> CheckEmailAsync(string email)
        {
            // Null, blank or unparsable addresses return InvalidEmail before any network call is
            // made.
            if (!IsValidEmail(email))
            {
                return HibpResult.InvalidEmail();
            }

            try
            {
                // EscapeDataString percent-encodes characters such as '@' (to %40) and '+', so the
                // address stays a single path segment.
                var url = _apiBaseUrl + Uri.EscapeDataString(email);
                var response = await _httpClient.GetAsync(url).ConfigureAwait(false);

                // A 404 is treated as no breaches found and yields Clean. It must be tested before
                // the IsSuccessStatusCode check, which would otherwise turn it into
                // ServiceUnavailable.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    return HibpResult.Clean();
                }

                // A 429 gets its own result so callers can tell throttling apart from an outage.
                // Like 404, it must be handled before the generic failure branch.
                if (response.StatusCode == HttpStatusCode.TooManyRequests)
                {
                    return HibpResult.RateLimited();
                }

                if (!response.IsSuccessStatusCode)
                {
                    _log?.Warn($"Hackcheck API returned {(int)response.StatusCode}.");
                    return HibpResult.ServiceUnavailable();
                }

                var json = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                // A body that fails to parse yields an empty list, so a 2xx response can still
                // produce Breached with zero entries.
                var breaches = ParseBreaches(json);
                return HibpResult.Breached(breaches);
            }
            catch (HttpRequestException ex)
            {
                _log?.Error("Hackcheck API request failed.", ex);
                return HibpResult.ServiceUnavailable();
            }
            catch (TaskCanceledException)
            {
                _log?.Warn("Hackcheck API request timed out.");
                return HibpResult.ServiceUnavailable();
            }
            catch (Exception ex)
            {
                _log?.Error("Unexpected error in breach check.", ex);
                return HibpResult.ServiceUnavailable();
            }
        }

        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email)) return false;
            try
            {
                var addr = new MailAddress(email);
                return addr.Address == email.Trim();
            }
            catch { return false; }
        }

        /// <summary>
        /// Deserializes a JSON array of breach objects by the DataMember names on BreachInfo. A
        /// null result and any deserialization exception both become an empty list, so callers
        /// never receive null.
        /// </summary>
        private static List<BreachInfo> ParseBreaches(string json)
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(List<BreachInfo>));
                using (var ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                {
                    return (List<BreachInfo>)serializer.ReadObject(ms) ?? new List<BreachInfo>();
                }
            }
            catch (Exception)
            {
                return new List<BreachInfo>();
            }
        }
    }

    /// <summary>
    /// These are the five outcomes CheckEmailAsync can return. Only Breached carries a breach list
    /// that may be non-empty.
    /// </summary>
    public enum HibpResultType
    {
        Clean,
        Breached,
        InvalidEmail,
        RateLimited,
        ServiceUnavailable
    }

    /// <summary>
    /// The private constructor and private setters mean instances come only from the factory
    /// methods. Each factory sets a non-null Breaches list, and Breached replaces a null argument
    /// with an empty one.
    /// </summary>
    public sealed class HibpResult
    {
        public HibpResultType ResultType { get; private set; }
        public IReadOnlyList<BreachInfo> Breaches { get; private set; }

        private HibpResult() { }

        public static HibpResult Clean() => new HibpResult { ResultType = HibpResultType.Clean, Breaches = new List<BreachInfo>() };
        public static HibpResult Breached(List<BreachInfo> breaches) => new HibpResult { ResultType = HibpResultType.Breached, Breaches = breaches ?? new List<BreachInfo>() };
        public static HibpResult InvalidEmail() => new HibpResult { ResultType = HibpResultType.InvalidEmail, Breaches = new List<BreachInfo>() };
        public static HibpResult RateLimited() => new HibpResult { ResultType = HibpResultType.RateLimited, Breaches = new List<BreachInfo>() };
        public static HibpResult ServiceUnavailable() => new HibpResult { ResultType = HibpResultType.ServiceUnavailable, Breaches = new List<BreachInfo>() };
    }

    /// <summary>
    /// The DataMember names match the JSON keys ParseBreaches reads. Members absent from the JSON
    /// keep their defaults: null strings, 0 and false.
    /// </summary>
    [DataContract]
    public sealed class BreachInfo
    {
        [DataMember(Name = "Name")]
        public string Name { get; set; }

        [DataMember(Name = "Title")]
        public string Title { get; set; }

        [DataMember(Name = "Domain")]
        public string Domain { get; set; }

        [DataMember(Name = "LogoPath")]
        public string LogoPath { get; set; }

        /// <summary>
        /// Kept as the raw string. FormattedBreachDate parses it only for display.
        /// </summary>
        [DataMember(Name = "BreachDate")]
        public string BreachDate { get; set; }

        [DataMember(Name = "AddedDate")]
        public string AddedDate { get; set; }

        [DataMember(Name = "ModifiedDate")]
        public string ModifiedDate { get; set; }

        [DataMember(Name = "PwnCount")]
        public long PwnCount { get; set; }

        [DataMember(Name = "Description")]
        public string Description { get; set; }

        [DataMember(Name = "Attribution")]
        public string Attribution { get; set; }

        [DataMember(Name = "DisclosureUrl")]
        public string DisclosureUrl { get; set; }

        [DataMember(Name = "DataClasses")]
        public List<string> DataClasses { get; set; }

        [DataMember(Name = "IsVerified")]
        public bool IsVerified { get; set; }

        [DataMember(Name = "IsFabricated")]
        public bool IsFabricated { get; set; }

        [DataMember(Name = "IsSensitive")]
        public bool IsSensitive { get; set; }

        [DataMember(Name = "IsRetired")]
        public bool IsRetired { get; set; }

        [DataMember(Name = "IsSpamList")]
        public bool IsSpamList { get; set; }

        [DataMember(Name = "IsMalware")]
        public bool IsMalware { get; set; }

        [DataMember(Name = "IsSubscriptionFree")]
        public bool IsSubscriptionFree { get; set; }

        [DataMember(Name = "IsStealerLog")]
        public bool IsStealerLog { get; set; }

        public string DataClassesSummary =>
            DataClasses == null ? "" : string.Join(", ", DataClasses);

        public string DisplayDomain =>
            !string.IsNullOrEmpty(Domain) ? Domain : "";

        /// <summary>
        /// Takes the first character of Title, not Domain, uppercased with the invariant culture.
        /// Returns '?' when Title is null or empty.
        /// </summary>
        public string DomainInitial =>
            string.IsNullOrEmpty(Title) ? "?" : Title.Substring(0, 1).ToUpperInvariant();

        /// <summary>
        /// Parses with the invariant culture, so '2019-01-07' becomes 'January 7, 2019'. An
        /// unparsable value falls back to the raw string, and null becomes an empty string.
        /// </summary>
        public string FormattedBreachDate =>
            DateTime.TryParse(BreachDate, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var d)
                ? d.ToString("MMMM d, yyyy", System.Globalization.CultureInfo.InvariantCulture)
                : BreachDate ?? "";

        /// <summary>
        /// Thresholds are checked from the largest down, with one decimal place. For example,
        /// 1,500,000,000 becomes '1.5B', 1,234,567 becomes '1.2M' and 999 becomes '999'. The
        /// decimal separator follows the current culture because the interpolation uses it.
        /// </summary>
        public string FormattedPwnCount =>
            PwnCount >= 1_000_000_000 ? $"{PwnCount / 1e9:F1}B" :
            PwnCount >= 1_000_000 ? $"{PwnCount / 1e6:F1}M" :
            PwnCount >= 1_000 ? $"{PwnCount / 1e3:F1}K" :
            PwnCount.ToString();

        /// <summary>
        /// Compiled once and shared by all instances. It removes anything between angle brackets,
        /// so '&lt;b&gt;Site&lt;/b&gt; leaked' becomes 'Site leaked'; HTML entities are left
        /// unchanged.
        /// </summary>
        private static readonly Regex _htmlTagPattern = new Regex("<[^>]+>", RegexOptions.Compiled);
        public string PlainDescription =>
            !string.IsNullOrEmpty(Description)
                ? _htmlTagPattern.Replace(Description, "").Trim()
                : "";
    }
}
