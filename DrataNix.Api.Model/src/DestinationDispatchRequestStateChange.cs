/*
 * Moves a dispatch request to a new state id for an assigned user, with a message.
 */
namespace DrataNix.Api.Model
{
    public class DestinationDispatchRequestStateChange
    {
        public int OrganisationId { get; set; }
        public int DestinationRequestId { get; set; }
        public int AssignedUserId { get; set; }
        public string Message { get; set; }
        public byte DestinationDispatchStateId { get; set; }
    }
}
