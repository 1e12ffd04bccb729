/*
 * Extends the id-and-name geofence with its organisation, shape data for polygons, circles and
 * rectangles, a priority and auto-created and deleted flags.
 */
namespace DrataNix.Api.Model
{
    public class GeoFence : GeoFenceNameOnly
    {
        public int OrganisationId { get; set; }
        // Polygon
        public double[][] Points;
        // Circle
        public string Comment { get; set; }
        /// <summary>
        /// Nullable, so a fence can leave it unset, and the short type caps it at 32767 metres.
        /// </summary>
        public short? PointRadiusMeters { get; set; }
        // Rectangle
        public int UpperBoundLatitude { get; set; }
        public int UpperBoundLongitude { get; set; }
        public int LowerBoundLatitude { get; set; }
        public int LowerBoundLongitude { get; set; }
        public byte Priority { get; set; }
        public bool IsAutoCreated { get; set; }
        public bool IsDeleted { get; set; }
    }
}
