/*
 * Local model of an asset, inheriting the row ID and user ID from BaseValue.
 */
namespace DrataNix.Mobile.Common.Models
{
  public class Asset : BaseValue
  {
    public int AssetId { get; set; }
    public int AssetTypeId { get; set; }
    public string Name { get; set; }
    public string DeviceSerial { get; set; }
  }
}
