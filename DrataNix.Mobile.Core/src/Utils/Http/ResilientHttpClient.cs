/*
 * Sends GET, DELETE, POST and PATCH requests through one shared HttpClient, each public method
 * passing its arguments to a private sender that builds a fresh request message. The sender adds
 * the User-Agent given at construction, an Authorization header built from the caller's scheme and
 * token, an optional Request-Id header and, for a body, the bytes with a parsed content type. The
 * response task is handed back unawaited, so the caller awaits it and checks the status itself.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace DrataNix.Mobile.Core.Utils.Http
{
    public class ResilientHttpClient : IHttpClient
    {
        /// <summary>
        /// Static, so every instance shares one HttpClient and its connection pool; all headers go
        /// on each request message rather than the client's defaults, so instances with different
        /// user agents never mix them.
        /// </summary>
        private static readonly HttpClient _client = new HttpClient();
        private readonly string _userAgent;

        public ResilientHttpClient(string userAgent)
        {
            _userAgent = userAgent;
        }

        public Task<HttpResponseMessage> GetAsync(string url, string authorizationToken, string authorizationMethod)
        {
            return SendAsync(HttpMethod.Get, url, null, null, authorizationToken, null, authorizationMethod);
        }

        public Task<HttpResponseMessage> DeleteAsync(string url, string authorizationToken, string requestId, string authorizationMethod)
        {
            return SendAsync(HttpMethod.Delete, url, null, null, authorizationToken, requestId, authorizationMethod);
        }

        public Task<HttpResponseMessage> PostDataAsync(string url, byte[] data, string contentType, string authorizationToken, string requestId, string authorizationMethod)
        {
            return SendAsync(HttpMethod.Post, url, data, contentType, authorizationToken, requestId, authorizationMethod);
        }

        public Task<HttpResponseMessage> PatchDataAsync(string url, byte[] data, string contentType, string authorizationToken, string requestId, string authorizationMethod)
        {
            return SendAsync(HttpMethod.Patch, url, data, contentType, authorizationToken, requestId, authorizationMethod);
        }

        private Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, byte[] data, string contentType, string authorizationToken, string requestId, string authorizationMethod)
        {
            var request = new HttpRequestMessage(method, url);

            // A null or empty agent leaves the header off; TryAddWithoutValidation also accepts
            // agent strings the strict header parser would reject.
            if (!string.IsNullOrEmpty(_userAgent))
                request.Headers.TryAddWithoutValidation("User-Agent", _userAgent);

            // Without a token no Authorization header is sent at all; with one,
            // authorizationMethod is the scheme, so "Bearer" and "abc" give "Bearer abc".
            if (!string.IsNullOrEmpty(authorizationToken))
                request.Headers.Authorization = new AuthenticationHeaderValue(authorizationMethod, authorizationToken);

            // Unlike the token check above, only null skips this header; an empty ID is still
            // passed to Add.
            if (requestId != null)
                request.Headers.Add("Request-Id", requestId);

            if (data != null)
            {
                request.Content = new ByteArrayContent(data);
                // MediaTypeHeaderValue.Parse throws on a null or malformed content type, so any
                // caller sending data must supply a valid one.
                request.Content.Headers.ContentType = MediaTypeHeaderValue.Parse(contentType);
            }

            return _client.SendAsync(request);
        }
    }
}
