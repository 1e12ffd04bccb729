/*
 * Describes a map tile overlay for an organisation. It holds a tile URL root and file extension, a
 * float opacity, a byte zoom range (0 to 255), a latitude and longitude bounding box in doubles,
 * and a hidden flag.
 */
namespace DrataNix.Api.Model
{
    public class MapOverlay
    {
        public int MapOverlayId { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string OverlayUrlRoot { get; set; }
        public string TileFileExtension { get; set; }
        public float Opacity { get; set; }
        public byte MinZoom { get; set; }
        public byte MaxZoom { get; set; }
        public double UpperBoundLatitude { get; set; }
        public double UpperBoundLongitude { get; set; }
        public double LowerBoundLatitude { get; set; }
        public double LowerBoundLongitude { get; set; }
        public bool Hidden { get; set; }
    }
}
