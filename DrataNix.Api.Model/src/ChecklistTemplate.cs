/*
 * Adds organisation, asset type description and an active flag to the shared template fields.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistTemplate : ChecklistTemplateSimple
    {
        public int OrganisationId { get; set; }
        public string AssetTypeDescription { get; set; }
        public bool IsActive { get; set; }
    }
}
