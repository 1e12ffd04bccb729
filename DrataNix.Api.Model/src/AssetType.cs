/*
 * An organisation's asset type, with a description, a deletion flag and an integer geofence
 * download version.
 */
namespace DrataNix.Api.Model
{
    public class AssetType
    {
        public int AssetTypeId { get; set; }
        public int OrganisationId { get; set; }
        public string Description { get; set; }
        public bool IsDeleted { get; set; }
        public int GeofenceDownloadVersion { get; set; }
    }
}
