namespace DrataNix.Api.Model
{
    public class TaggedAssetSlim
    {
        public int AssetId { get; set; }
        // If null no data/position points exit for asset
        public int? LastDateTimeUtcSeconds { get; set; }
        public int OrganisationId { get; set; }
        // Delta encoded numerical values
        // May be null if invalid (i.e. outside legal boundaries, likely a buggy device)
        public int? LastLatitude { get; set; }
        /// <summary>
        /// Longitude follows the same delta encoding and null rule as LastLatitude.
        /// </summary>
        public int? LastLongitude { get; set; }
        public int? LastGeofenceId { get; set; }
        public int? LastGeofenceEnteredTimeUtc { get; set; }
        public byte? LastTagLogReason { get; set; }
    }
}
