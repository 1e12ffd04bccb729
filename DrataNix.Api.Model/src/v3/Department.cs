/*
 * A department of an organisation, with an id, a name and a separate department code.
 */
namespace DrataNix.Api.Model.v3
{
    public class Department
    {
        public int DepartmentId { get; set; }
        public int OrganisationId { get; set; }
        public string Name { get; set; }
        public string DepartmentCode { get; set; }
    }
}
