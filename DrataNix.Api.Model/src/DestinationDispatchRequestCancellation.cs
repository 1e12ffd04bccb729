/*
 * Records a cancelled dispatch request: which request, organisation, user and asset, plus a server
 * code, the UTC time, a reason and a message.
 */
using System;

namespace DrataNix.Api.Model
{
    public class DestinationDispatchRequestCancellation
    {
        public int DestinationRequestId { get; set; }
        public int OrganisationId { get; set; }
        public int UserId { get; set; }
        public int AssetId { get; set; }
        public string ServerCode { get; set; }
        public DateTime DateTimeUtc { get; set; }
        public string Reason { get; set; }
        public string Message { get; set; }
    }
}
