/*
 * Declares the HTTP verbs the app sends, each returning the response task. Every call takes an
 * authorization token and its scheme; DELETE, POST and PATCH also take a request ID, and POST and
 * PATCH take a byte body with its content type.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace DrataNix.Mobile.Core.Utils.Http
{
    public interface IHttpClient
    {
        Task<HttpResponseMessage> GetAsync(string url, string authorizationToken, string authorizationMethod);
        Task<HttpResponseMessage> DeleteAsync(string url, string authorizationToken, string requestId, string authorizationMethod);
        Task<HttpResponseMessage> PostDataAsync(string url, byte[] data, string contentType, string authorizationToken, string requestId, string authorizationMethod);
        Task<HttpResponseMessage> PatchDataAsync(string url, byte[] data, string contentType, string authorizationToken, string requestId, string authorizationMethod);
    }
}
