/*
 * Obtains a geocoding key from the API and runs address lookups against a geocoding endpoint that
 * sits outside apiUrl. The key returned by LoadGeocodeApiKey is what LoadGeocode expects as its
 * token argument.
 */
using System.Net;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class GeocodingService : BaseService, IGeocodingService
    {
        private readonly IConfigurationHelper _configurationHelper;

        public GeocodingService(IHttpClient client, IConfigurationHelper configurationHelper) : base(client)
        {
            _configurationHelper = configurationHelper;
        }

        public string LoadGeocodeApiKey(string token, string apiUrl)
        {
            // Requests the credential with the fixed id 1 in the path and returns the token field
            // of the deserialized Credential.
            var response = PerformGet($"{apiUrl}credentials/{1}", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;

            Credential result = JsonConvert.DeserializeObject<Credential>(response.Message);

            return result.token;
        }

        public GeocodingAddress LoadGeocode(string query, string token)
        {
            // The base comes from the GeocodingUrl setting, falling back to a built-in endpoint
            // when that is null; query and key are appended without URL encoding, and PerformGet
            // gets a null token because the key travels in the URL.
            var response = PerformGet((_configurationHelper.GetValue("GeocodingUrl") ?? "https://maps.googleapis.com/maps/api/geocode/json?address=") + query + "&key=" + token, null, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<GeocodingAddress>(response.Message);
        }
    }
}
