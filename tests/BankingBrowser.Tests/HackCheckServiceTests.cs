/*
 * Runs the breach check against a local HttpListener and asserts how each reply status becomes a
 * result type. A shared helper starts a listener that answers exactly one request with a chosen
 * status and body. It passes that listener's prefix to the service as the API base. It returns
 * both the service's result and the raw path the server received.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using BankingBrowser.Services;
using Xunit;

namespace BankingBrowser.Tests
{
    /// <summary>The breach API is a listener on 127.0.0.1 that answers one request as told.</summary>
    public class HackCheckServiceTests
    {
        /// <summary>
        /// The path comes back null when the service never sent a request, so a call refused before
        /// sending can be told apart from one that reached the server.
        /// </summary>
        private static async Task<(HibpResult Result, string Path)> CheckAgainst(int status, string body, string email = "jane.doe+bank@example.com")
        {
            // Binding a TcpListener to port 0 makes the OS choose a free port, which HttpListener
            // cannot do by itself; the probe is stopped at once so the HttpListener can claim that
            // port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string prefix = $"http://127.0.0.1:{port}/api/";
            using var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            // The server task answers only the first request and reports its RawUrl, the escaped
            // path plus query.
            Task<string> served = Task.Run(async () =>
            {
                HttpListenerContext context = await listener.GetContextAsync();
                context.Response.StatusCode = status;
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                await context.Response.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                context.Response.Close();
                return context.Request.RawUrl;
            });

            // The listener prefix serves as the API base, so the email ends up after "/api/".
            HibpResult result = await new HackCheckService(null, prefix).CheckEmailAsync(email);
            // Only a completed task is awaited, so the test does not hang when no request arrived;
            // the listener is disposed on return.
            return (result, served.IsCompleted ? await served : null);
        }

        [Fact]
        public async Task A_404_means_no_breaches()
        {
            var (result, path) = await CheckAgainst(404, "");

            Assert.Equal(HibpResultType.Clean, result.ResultType);
            // The address is percent-encoded: '+' becomes %2B and '@' becomes %40.
            Assert.Equal("/api/jane.doe%2Bbank%40example.com", path);
        }

        [Fact]
        public async Task A_200_lists_the_breaches()
        {
            const string body = @"[{""Name"":""Shop"",""Title"":""shop"",""Domain"":""shop.example"",""BreachDate"":""2019-03-02"",
                ""PwnCount"":1234567,""Description"":""<b>Emails</b> leaked"",""DataClasses"":[""Email addresses"",""Passwords""]}]";

            var (result, _) = await CheckAgainst(200, body);

            Assert.Equal(HibpResultType.Breached, result.ResultType);
            BreachInfo breach = Assert.Single(result.Breaches);
            // 1,234,567 is shortened to one decimal with a suffix: 1.2M.
            Assert.Equal("1.2M", breach.FormattedPwnCount);
            Assert.Equal("March 2, 2019", breach.FormattedBreachDate);
            // Markup in the description is stripped, leaving only its text.
            Assert.Equal("Emails leaked", breach.PlainDescription);
            Assert.Equal("S", breach.DomainInitial);
            Assert.Equal("Email addresses, Passwords", breach.DataClassesSummary);
        }

        [Theory]
        [InlineData(429, HibpResultType.RateLimited)]
        [InlineData(503, HibpResultType.ServiceUnavailable)]
        public async Task Refusals_are_reported(int status, HibpResultType expected)
        {
            var (result, _) = await CheckAgainst(status, "busy");

            Assert.Equal(expected, result.ResultType);
            // A refusal still gives an empty breach list, not null.
            Assert.Empty(result.Breaches);
        }

        [Fact]
        public async Task An_invalid_address_is_not_sent()
        {
            // The address fails validation, so the result is InvalidEmail without any request to
            // this base.
            HibpResult result = await new HackCheckService(null, "http://127.0.0.1:9/").CheckEmailAsync("not an address");

            Assert.Equal(HibpResultType.InvalidEmail, result.ResultType);
        }
    }
}
