/*
 * Drives CynoRiaManager against an in-memory login and licence server placed behind two
 * HttpClients. It also uses an event handler that records each callback in order and an internet
 * check that reports offline for a chosen number of calls. The manager tests cover sign-in,
 * licence refusal and expiry, a refused renewal and offline retries. They also cover a refresh
 * token that survives on disk from one manager to a second one in the same folder. The last two
 * classes test the licence expiry tolerance and the per-program login store of LocalLoginService
 * directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using AlbeLix.Interfaces;
using CynoRia;
using CynoRia.Enums;
using CynoRia.Interfaces;
using CynoRia.Model;
using CynoRia.Services;
using Microsoft.IdentityModel.JsonWebTokens;
using Xunit;

namespace BankingBrowser.Tests
{
    /// <summary>A login and licence server that hands out tokens, as the test tells it.</summary>
    internal sealed class TestLoginServer : HttpMessageHandler
    {
        /// <summary>
        /// By default every answer succeeds, the licence runs 30 days from now and access tokens
        /// last 300 seconds. Tests change these before or between calls.
        /// </summary>
        public HttpStatusCode TokenStatus { get; set; } = HttpStatusCode.OK;
        public HttpStatusCode LicenseStatus { get; set; } = HttpStatusCode.OK;
        public DateTime LicenseExpires { get; set; } = DateTime.UtcNow.AddDays(30);
        public int AccessSeconds { get; set; } = 300;
        /// <summary>
        /// Each request is logged as "METHOD URI BODY". Tests read the log by index: after a login,
        /// entry 0 is the password grant and entry 1 the licence GET.
        /// </summary>
        public List<string> Requests { get; } = new List<string>();

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // The body is read before logging so that form fields such as grant_type and username
            // can be checked in the entries.
            string body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Requests.Add($"{request.Method} {request.RequestUri} {body}");
            // Any POST counts as a token request and any other method as a licence request,
            // whatever the URI.
            if (request.Method == HttpMethod.Post)
            {
                // The refresh token carries the number of requests logged so far. The first
                // login's POST is request 1 and so yields "refresh-1", which lets a test see which
                // token was stored and later sent back.
                return TokenStatus == HttpStatusCode.OK
                    ? Json("{\"access_token\":\"access\",\"refresh_token\":\"refresh-" + Requests.Count + "\",\"expires_in\":" + AccessSeconds + ",\"token_type\":\"Bearer\"}")
                    : new HttpResponseMessage(TokenStatus) { Content = new StringContent("{\"error\":\"invalid_grant\"}") };
            }

            // A refused licence is answered with the status alone and no body.
            if (LicenseStatus != HttpStatusCode.OK)
            {
                return new HttpResponseMessage(LicenseStatus);
            }

            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Every claim is a JSON string except iat and exp. The first manager test still
            // expects Sub 7 and ProductId 42 back as numbers. Licence expiry and next renewal both
            // use LicenseExpires in round-trip format, while the token's own exp lies one hour
            // ahead.
            string claims = "{\"sub\":\"7\",\"product_id\":\"42\",\"license_type\":\"Premium\",\"license_exp\":\"" + LicenseExpires.ToString("O") +
                "\",\"next_renewal\":\"" + LicenseExpires.ToString("O") + "\",\"active\":\"true\",\"iat\":" + now + ",\"exp\":" + (now + 3600) + "}";
            // CreateToken with only a payload and no signing credentials builds an unsigned JWT.
            return Json("{\"license_token\":\"" + new JsonWebTokenHandler().CreateToken(claims) + "\"}");
        }

        private static HttpResponseMessage Json(string json) =>
            new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
    }

    /// <summary>
    /// Each callback is recorded as a short word so that a test can compare the whole sequence. The
    /// expired warning is always answered true, and the offline warning with RetryWhenOffline,
    /// which is false unless set.
    /// </summary>
    internal sealed class TestEventHandler : ICynoRiaEventHandler
    {
        public bool RetryWhenOffline { get; set; }
        public List<string> Calls { get; } = new List<string>();

        public Task<bool?> OnSubscriptionExpiredWarningAsync() { Calls.Add("expired"); return Task.FromResult<bool?>(true); }
        public Task<bool?> OnNoNetworkWarningAsync() { Calls.Add("offline"); return Task.FromResult<bool?>(RetryWhenOffline); }
        public void OnShutdownRequested() => Calls.Add("shutdown");
        public void OnConnectionStateChanged(ConnectionState connectionState) => Calls.Add(connectionState.ToString());
        /// <summary>
        /// Null subscription data is recorded as "no data", anything else as "data".
        /// </summary>
        public void OnSubscriptionDataChanged(SubscriptionData subscriptionData) => Calls.Add(subscriptionData == null ? "no data" : "data");
        public void OnLoginResultChanged(LoginResult loginResult) => Calls.Add(loginResult.ToString());
    }

    internal sealed class TestInternet : IInternetHelper
    {
        public int OfflineChecks { get; set; }
        public int Checks { get; private set; }
        /// <summary>
        /// Checks counts every call, and a call reports online only once the count exceeds
        /// OfflineChecks. With OfflineChecks 2, calls 1 and 2 are offline and call 3 is online.
        /// With int.MaxValue, every call in a test is offline.
        /// </summary>
        public Task<bool> IsOnline() => Task.FromResult(++Checks > OfflineChecks);
    }

    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own folder, server, event
    /// log and internet check. Dispose disposes the folder.
    /// </summary>
    public sealed class CynoRiaManagerTests : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();
        private readonly TestLoginServer _server = new TestLoginServer();
        private readonly TestEventHandler _events = new TestEventHandler();
        private readonly TestInternet _internet = new TestInternet();

        public void Dispose() => _folder.Dispose();

        private CynoRiaManager Create()
        {
            // Product 42 matches the server's product_id claim and the asserted licence path
            // "/licenses/42". maxRetry 3 is the number of internet checks the offline test
            // expects.
            var config = new CynoRiaConfiguration(42, "BankingBrowser", "client", "secret", maxRetry: 3,
                authHttpClient: new HttpClient(_server) { BaseAddress = new Uri("http://127.0.0.1/token/") },
                licenseHttpClient: new HttpClient(_server) { BaseAddress = new Uri("http://127.0.0.1/licenses/") });
            // Every manager made in one test uses the same folder, which is how a stored refresh
            // token reaches a second manager as at a new start.
            var manager = new CynoRiaManager(config, _folder.Path, null, _internet);
            manager.SetEventHandler(_events);
            return manager;
        }

        /// <summary>
        /// Reads what is stored for product 42 straight from the folder through a new
        /// LocalLoginService, apart from the manager's own state. Null means nothing is stored.
        /// </summary>
        private LocalLoginInformation Stored() =>
            new LocalLoginService(null, new LocalLoginEndpoint(null, _folder.Path)).GetLoginInformation(42);

        [Fact]
        public async Task A_licence_token_becomes_the_subscription_and_connects()
        {
            var manager = Create();

            Assert.Equal(LoginResult.Success, await manager.LoginAsync("jane@example.com", "secret!"));

            Assert.Equal(ConnectionState.Connected, manager.ConnectionState);
            Assert.Equal((7, 42, "Premium", true), (manager.SubscriptionData.Sub, manager.SubscriptionData.ProductId,
                manager.SubscriptionData.LicenseType, manager.SubscriptionData.Active));
            // The subscription data is reported first, then the connection state, then the login
            // result.
            Assert.Equal(new[] { "data", "Connected", "Success" }, _events.Calls);
            Assert.Contains("grant_type=password", _server.Requests[0]);
            // The username is sent form-encoded, so "@" travels as %40.
            Assert.Contains("username=jane%40example.com", _server.Requests[0]);
            Assert.StartsWith("GET http://127.0.0.1/licenses/42", _server.Requests[1]);
            // The refresh token of the first and only token answer is stored on disk.
            Assert.Equal("refresh-1", Stored().RefreshToken);
            Assert.True(await manager.VerifyAccessAsync());
        }

        [Fact]
        public async Task A_refused_licence_means_no_subscription()
        {
            _server.LicenseStatus = HttpStatusCode.Forbidden;
            var manager = Create();

            Assert.Equal(LoginResult.NoSubscription, await manager.LoginAsync("jane@example.com", "secret!"));

            Assert.Equal(ConnectionState.NoSubscription, manager.ConnectionState);
            // A 403 on the licence request raises the subscription-expired warning and leaves no
            // login stored.
            Assert.Contains("expired", _events.Calls);
            Assert.Null(Stored());
        }

        [Fact]
        public async Task A_second_sign_in_does_not_keep_the_first_accounts_licence()
        {
            var manager = Create();
            Assert.Equal(LoginResult.Success, await manager.LoginAsync("anna@example.com", "secret!"));

            // The first account logged in with a licence, and the second one is now refused. The
            // state and VerifyAccessAsync must reflect the second account and must not fall back
            // on the first account's licence.
            _server.LicenseStatus = HttpStatusCode.Forbidden;
            Assert.Equal(LoginResult.NoSubscription, await manager.LoginAsync("ben@example.com", "secret!"));

            Assert.Equal(ConnectionState.NoSubscription, manager.ConnectionState);
            Assert.False(await manager.VerifyAccessAsync());
        }

        [Fact]
        public async Task A_refused_renewal_disconnects()
        {
            // With expires_in 0 the access token has no lifetime, so the check below depends on a
            // renewal, which the BadRequest then refuses.
            _server.AccessSeconds = 0;
            var manager = Create();
            Assert.Equal(LoginResult.Success, await manager.LoginAsync("jane@example.com", "secret!"));

            _server.TokenStatus = HttpStatusCode.BadRequest;
            Assert.False(await manager.VerifyAccessAsync());

            Assert.Equal(ConnectionState.Disconnected, manager.ConnectionState);
            // Calls[^1] is the last entry, so Disconnected must be the final callback.
            Assert.Equal("Disconnected", _events.Calls[^1]);
        }

        [Fact]
        public async Task An_expired_licence_warns_and_logs_out()
        {
            // An expiry two days back lies far beyond the 61-second tolerance tested in
            // LicenseServiceTests.
            _server.LicenseExpires = DateTime.UtcNow.AddDays(-2);
            var manager = Create();

            Assert.Equal(LoginResult.ExpiredSubscription, await manager.LoginAsync("jane@example.com", "secret!"));

            // The licence data and the connection come first. The expired warning follows
            // (answered true by the handler), then the disconnect and finally the result.
            Assert.Equal(new[] { "data", "Connected", "expired", "Disconnected", "ExpiredSubscription" }, _events.Calls);
            Assert.Null(Stored());
            Assert.False(await manager.VerifyAccessAsync());
        }

        [Fact]
        public async Task Refused_missing_and_offline_logins()
        {
            var manager = Create();
            // A user name of only a space counts as missing.
            Assert.Equal(LoginResult.NoCredentials, await manager.LoginAsync(" ", "secret!"));

            _server.TokenStatus = HttpStatusCode.BadRequest;
            Assert.Equal(LoginResult.WrongCredentials, await manager.LoginAsync("jane@example.com", "wrong"));

            // From here on every internet check reports offline.
            _internet.OfflineChecks = int.MaxValue;
            Assert.Equal(LoginResult.NoNetwork, await manager.LoginAsync("jane@example.com", "secret!"));
            Assert.Equal(ConnectionState.Offline, manager.ConnectionState);
            // Of the three attempts, only the wrong password reached the server. The blank name
            // and the offline attempt sent nothing, which leaves exactly one request.
            Assert.Single(_server.Requests);
        }

        [Fact]
        public async Task Offline_past_the_retry_limit_asks_and_shuts_down()
        {
            _internet.OfflineChecks = int.MaxValue;
            var manager = Create();

            Assert.False(await manager.VerifyAccessAsync());

            // Three checks equal maxRetry 3. The handler then answers the offline warning with
            // false (RetryWhenOffline is unset), which is followed by the shutdown request.
            Assert.Equal(3, _internet.Checks);
            Assert.Equal(new[] { "offline", "shutdown" }, _events.Calls);
        }

        [Fact]
        public async Task A_kept_refresh_token_renews_the_access_at_the_next_start()
        {
            await Create().LoginAsync("jane@example.com", "secret!");
            _events.Calls.Clear();

            // A second manager in the same folder verifies access without logging in, by renewing
            // with the token the first one stored.
            Assert.True(await Create().VerifyAccessAsync());

            // Entries 0 and 1 are the first manager's login, so entry 2 is the second manager's
            // renewal, carrying "refresh-1".
            Assert.Contains("grant_type=refresh_token", _server.Requests[2]);
            Assert.Contains("refresh_token=refresh-1", _server.Requests[2]);
        }
    }

    public class LicenseServiceTests
    {
        [Fact]
        public void Expiry_allows_61_seconds_of_tolerance()
        {
            // A fixed UTC instant makes the tolerance boundary exact.
            var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);

            // 61 seconds past expiry is still valid and 62 is expired. A null expiry counts as not
            // expired.
            Assert.False(LicenseService.IsTokenExpired(now.AddSeconds(-61), now));
            Assert.True(LicenseService.IsTokenExpired(now.AddSeconds(-62), now));
            Assert.False(LicenseService.IsTokenExpired(null, now));
        }
    }

    public sealed class LocalLoginServiceTests : IDisposable
    {
        private readonly TempFolder _folder = new TempFolder();
        private readonly LocalLoginService _service;

        public LocalLoginServiceTests()
        {
            // Each test gets its own folder, so the stored logins of one test never reach another.
            _service = new LocalLoginService(null, new LocalLoginEndpoint(null, _folder.Path));
        }

        public void Dispose() => _folder.Dispose();

        [Fact]
        public void Login_information_is_stored_replaced_and_deleted_per_program()
        {
            Assert.False(_service.HasLoginInformation(1));
            // Deleting when nothing is stored still reports true.
            Assert.True(_service.DeleteLoginInformation(1));
            Assert.True(_service.StoreLoginInformation(new LocalLoginInformation(1, new SubscriptionData { ProductId = 5 }, "first")));
            // Programs 1 and 2 are kept side by side in the same folder.
            Assert.True(_service.StoreLoginInformation(new LocalLoginInformation(2, null, "other")));

            // Storing again for program 1 with a null refresh token keeps "first" but replaces the
            // subscription data. ProductId 5 becomes 6, as the next assertion shows.
            Assert.True(_service.StoreLoginInformation(new LocalLoginInformation(1, new SubscriptionData { ProductId = 6 }, null)));

            var stored = _service.GetLoginInformation(1);
            Assert.Equal(("first", 6), (stored.RefreshToken, stored.SubscriptionData.ProductId));
            Assert.True(_service.DeleteLoginInformation(1));
            Assert.False(_service.HasLoginInformation(1));
            Assert.True(_service.HasLoginInformation(2));
            // A null login gives false rather than throwing.
            Assert.False(_service.StoreLoginInformation(null));
        }

        [Fact]
        public void A_damaged_file_reads_as_no_login()
        {
            // Plain text placed under the name ".loginData" must read as no login for any program
            // rather than raise an error.
            File.WriteAllText(Path.Combine(_folder.Path, ".loginData"), "not a zip");

            Assert.False(_service.HasLoginInformation(1));
            Assert.Null(_service.GetLoginInformation(1));
        }
    }
}
