/*
 * Local model holding checklist data as one string, plus BaseValue's row and user IDs.
 */
namespace DrataNix.Mobile.Common.Models
{
  public class Checklist : BaseValue
  {
    public string Checklists { get; set; }
  }
}
