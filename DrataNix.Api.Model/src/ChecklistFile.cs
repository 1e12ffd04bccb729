/*
 * Metadata for a file attached to an organisation's checklists: optional asset type, name, file
 * type, size, blob file name, descriptions and content type. Added and modified times are held as
 * int second counts in UTC.
 */
namespace DrataNix.Api.Model
{
    public class ChecklistFile
    {
        public int ChecklistFileId { get; set; }
        public int OrganisationId { get; set; }
        public int? AssetTypeId { get; set; }
        public string Name { get; set; }
        public short FileTypeId { get; set; }
        public int FileSize { get; set; }
        public string BlobFilename { get; set; }
        public string Description { get; set; }
        public string AssetTypeDescription { get; set; }
        public string FileTypeDescription { get; set; }
        public string FileContentType { get; set; }
        public int DateTimeAddedUtcSeconds { get; set; }
        public int DateTimeModifiedUtcSeconds { get; set; }
    }
}
