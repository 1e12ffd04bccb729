/*
 * Editable asset fields: type, name, description, optional department and asset code, with no live
 * state.
 */
namespace DrataNix.Api.Model
{
    public class AssetDetails
    {
        public int AssetTypeId { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public int? DepartmentId { get; set; }
        public string AssetCode { get; set; }
    }
}
