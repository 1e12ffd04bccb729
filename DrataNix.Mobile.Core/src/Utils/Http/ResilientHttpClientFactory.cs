/*
 * Creates a new ResilientHttpClient for the given user agent and returns it as IHttpClient.
 */
namespace DrataNix.Mobile.Core.Utils.Http
{
    public class ResilientHttpClientFactory
    {
        public IHttpClient CreateResilientHttpClient(string userAgent)
        {
            return new ResilientHttpClient(userAgent);
        }
    }
}
