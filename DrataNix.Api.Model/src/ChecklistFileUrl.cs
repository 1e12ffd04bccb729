/*
 * Pairs an organisation's checklist file with its SasSignedUrl.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistFileUrl
    {
        public int OrganisationId { get; set; }
        public int ChecklistFileId { get; set; }
        public string SasSignedUrl { get; set; }
    }
}
