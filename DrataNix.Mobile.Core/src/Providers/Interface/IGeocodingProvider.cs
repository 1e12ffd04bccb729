/*
 * Declares fetching a geocoding API key and resolving a query string, with a token, to a
 * GeocodingAddress.
 */
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IGeocodingProvider
    {
        string LoadGeocodingApiKey();
        GeocodingAddress LoadGeocodingAddress(string query, string token);
    }
}
