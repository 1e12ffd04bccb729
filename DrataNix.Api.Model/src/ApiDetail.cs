/*
 * Describes one API endpoint: its name, URL, code, an optional partner id and whether it is the
 * default.
 */
namespace DrataNix.Api.Model
{
    public class ApiDetail
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public int? PartnerId { get; set; }
        public string Code { get; set; }
        public bool IsDefault { get; set; }
    }
}
