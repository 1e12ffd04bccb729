/*
 * A dispatch job: state id, location as an integer latitude and longitude plus text, creator,
 * title, description and reason. It also holds an optional assigned user and asset. Creation and
 * last-update times are int second counts in UTC.
 */
namespace DrataNix.Api.Model
{
    public class DestinationDispatchRequest
    {
        public int OrganisationId { get; set; }
        public int DestinationDispatchId { get; set; }
        public byte DestinationDispatchStateId { get; set; }
        public int Latitude { get; set; }
        public int Longitude { get; set; }
        public string Location { get; set; }
        public int CreatedByUserId { get; set; }
        public int CreatedDateUtcSeconds { get; set; }
        public string Description { get; set; }
        public string Reason { get; set; }
        public string Title { get; set; }
        public int? AssignedUserId { get; set; }
        public int? AssetId { get; set; }
        public int LastUpdatedUtcSeconds { get; set; }
    }
}
