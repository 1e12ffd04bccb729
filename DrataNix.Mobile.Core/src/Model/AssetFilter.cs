/*
 * Holds optional department and project ids; a filter counts as applied only when at least one id
 * is present and not zero.
 */
namespace DrataNix.Mobile.Core.Model
{
    public class AssetFilter
    {
        public int? DepartmentId;
        public int? ProjectId;

        public bool IsValidFilterApplied()
        {
            return IsDepartmentFilterApplied() || IsProjectFilterApplied();
        }

        public bool IsDepartmentFilterApplied()
        {
            return DepartmentId.HasValue && DepartmentId.Value != 0;
        }

        public bool IsProjectFilterApplied()
        {
            return ProjectId.HasValue && ProjectId.Value != 0;
        }
    }
}
