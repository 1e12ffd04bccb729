/*
 * Minimal geofence reference of an id and a name, used as the base of the full geofence model.
 */
namespace DrataNix.Api.Model
{
    public class GeoFenceNameOnly
    {
        public int GeoFenceId { get; set; }
        public string Name { get; set; }
    }
}
