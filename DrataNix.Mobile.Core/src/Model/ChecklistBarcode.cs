/*
 * Carries a server name, organisation and checklist ids, and an optional asset id.
 */
namespace DrataNix.Mobile.Core.Model
{
    public class ChecklistBarcode
    {
        public string ServerName { get; set; }
        public int OrganisationId { get; set; }
        public int ChecklistId { get; set; }
        public int? AssetId { get; set; }
    }
}
