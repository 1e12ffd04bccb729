/*
 * Holds three integer version numbers for projects, departments and checklist templates, all 0
 * when new.
 */
namespace DrataNix.Api.Model
{
    public class OrganisationVersion
    {
        public int ProjectVersion { get; set; }
        public int DepartmentVersion { get; set; }
        public int ChecklistTemplateVersion { get; set; }
    }
}
