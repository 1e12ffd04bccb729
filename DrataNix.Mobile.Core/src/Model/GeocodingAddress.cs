/*
 * The lower-case class and property names match the JSON keys of a geocoding response, so a
 * default deserializer maps them directly. Coordinates are held as strings.
 */
namespace DrataNix.Mobile.Core.Model
{
    public class GeocodingAddress
    {
        public string status { get; set; }
        public results[] results { get; set; }

    }

    /// <summary>
    /// One match, with its formatted address, geometry, type tags and address parts.
    /// </summary>
    public class results
    {
        public string formatted_address { get; set; }
        public geometry geometry { get; set; }
        public string[] types { get; set; }
        public address_component[] address_components { get; set; }
    }

    public class geometry
    {
        public string location_type { get; set; }
        public location location { get; set; }
    }

    public class location
    {
        public string lat { get; set; }
        public string lng { get; set; }
    }

    public class address_component
    {
        public string long_name { get; set; }
        public string short_name { get; set; }
        public string[] types { get; set; }
    }


}
