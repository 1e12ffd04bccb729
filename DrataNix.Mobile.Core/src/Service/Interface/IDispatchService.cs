/*
 * Declares logging an asset on and off duty for an organisation and changing a dispatch request's
 * destination state. Only log-off reports success, as a bool.
 */
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IDispatchService
    {
        void LogOnForDuty(int organisationId, int assetId, string token, string apiUrl);
        bool LogOffDuty(int organisationId, int assetId, string token, string apiUrl);
        DestinationDispatchRequest ChangeDestinationRequestState(DispatchRequest dispatchRequest, string token, string apiUrl);
    }
}
