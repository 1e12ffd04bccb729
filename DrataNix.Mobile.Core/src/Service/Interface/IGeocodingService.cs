/*
 * Declares fetching a geocoding API key from the API and turning a query string into an address.
 * The lookup takes only a token and no API URL.
 */
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IGeocodingService
    {
        string LoadGeocodeApiKey(string token, string apiUrl);
        GeocodingAddress LoadGeocode(string query, string token);
    }
}
