/*
 * A project of an organisation, with an id, a name, a code and an IsDeleted flag.
 */
namespace DrataNix.Api.Model.v3
{
    public class Project
    {
        public int ProjectId { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string ProjectCode { get; set; }
        public bool IsDeleted { get; set; }
    }
}
