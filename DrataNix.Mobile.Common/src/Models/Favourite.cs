/*
 * Local model marking an asset as a favourite within an organisation, for the user ID from
 * BaseValue.
 */
namespace DrataNix.Mobile.Common.Models
{
  public class Favourite : BaseValue
  {
    public int OrganisationId { get; set; }

    public int AssetId { get; set; }
  }
}
