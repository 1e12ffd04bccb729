/*
 * A trip type of an organisation, with an id, a name, a code and a nullable business flag that can
 * stay unspecified.
 */
namespace DrataNix.Api.Model.v3
{
    public class TripType
    {
        public int OrganisationId { get; set; }
        public int TripTypeId { get; set; }
        public string Name { get; set; }
        public string Code { get; set; }
        public bool? IsBusiness { get; set; }
    }
}
