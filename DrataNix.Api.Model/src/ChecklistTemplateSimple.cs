/*
 * Template fields shared with ChecklistTemplate: id, optional asset type, name, critical message
 * and selection flags. Being abstract, it is built only through a subclass.
 */
namespace DrataNix.Api.Model
{
    public abstract class ChecklistTemplateSimple
    {
        public int ChecklistTemplateId { get; set; }
        public int? AssetTypeId { get; set; }
        public string Name { get; set; }
        public string CriticalMessage { get; set; }
        public bool RequireAssetSelection { get; set; }
        public bool RequireProjectSelection { get; set; }
        public bool AllowBLEDriverIdOnCompletion { get; set; }
    }
}
