/*
 * Links an asset id to a gateway's name, longitude and latitude.
 */
namespace DrataNix.Mobile.Core.Model
{
    public class TaggedAssetGateway
    {
        public int AssetId { get; set; }
        public string GatewayName { get; set; }
        public double GatewayLongitude { get; set; }
        public double GatewayLatitude { get; set; }

    }
}
