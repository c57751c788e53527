// Stand-in for the login and licence server, which cannot be reached from here: it refuses
// everything. Token requests (POST) get 401 invalid_grant, licence requests get 403.
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace LoginServer
{
    public sealed class RefusingLoginServerHandler : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            HttpResponseMessage response = request.Method == HttpMethod.Post
                ? new HttpResponseMessage(HttpStatusCode.Unauthorized)
                {
                    Content = new StringContent("{\"error\":\"invalid_grant\"}", Encoding.UTF8, "application/json")
                }
                : new HttpResponseMessage(HttpStatusCode.Forbidden);
            response.RequestMessage = request;
            return Task.FromResult(response);
        }
    }
}
