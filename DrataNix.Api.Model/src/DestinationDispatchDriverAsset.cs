/*
 * Links an asset to an organisation for destination dispatch.
 */
namespace DrataNix.Api.Model
{
    public class DestinationDispatchDriverAsset
    {
        public int OrganisationId { get; set; }
        public int AssetId { get; set; }
    }
}
