/*
 * Sends destination-dispatch commands for a driver: going on duty, going off duty, and moving a
 * destination request to a new state. Each posts a JSON body built from its arguments to a path
 * under apiUrl through PerformPost and blocks on .Result. The three report failure differently:
 * logging on throws, logging off returns false, and the state change either returns a request
 * object parsed from a 400 body or throws.
 */
using System;
using System.Net;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class DispatchService : BaseService, IDispatchService
    {
        public DispatchService(IHttpClient client) : base(client)
        {
        }

        /// <summary>
        /// Returns only on a 200. On a 400 with a body, the thrown exception takes its message from
        /// GetErrorCode and its inner exception from GetErrorMessage, both given the body; on any
        /// other status the inner exception carries a fixed retry text instead.
        /// </summary>
        public void LogOnForDuty(int organisationId, int assetId, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8
                .GetBytes(JsonConvert.SerializeObject(new DestinationDispatchDriverAsset {
                    OrganisationId = organisationId,
                    AssetId = assetId
                }));

            var response = PerformPost($"{apiUrl}v1/destinationDispatch/logOnForDuty", payload, "application/json", token, null, "Bearer").Result;

            if (response.ResponseCode == HttpStatusCode.OK)
                return;

            if (response.ResponseCode == HttpStatusCode.BadRequest && !string.IsNullOrEmpty(response.Message))
                throw new Exception(GetErrorCode(response.Message), new Exception(GetErrorMessage(response.Message)));

            throw new Exception(GetErrorCode(response.Message), new Exception("Could not log on for dispatch. Please try again."));
        }

        /// <summary>
        /// Sends the same body as LogOnForDuty, but reports any status other than 200 as false
        /// instead of throwing.
        /// </summary>
        public bool LogOffDuty(int organisationId, int assetId, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(new DestinationDispatchDriverAsset
                {
                    OrganisationId = organisationId,
                    AssetId = assetId
                }));

            var response = PerformPost($"{apiUrl}v1/destinationDispatch/logOffDuty", payload, "application/json", token, null, "Bearer").Result;

            return response.ResponseCode == HttpStatusCode.OK;
        }

        public DestinationDispatchRequest ChangeDestinationRequestState(Common.Models.DispatchRequest dispatchRequest, string token, string apiUrl)
        {
            // The request's UserId is sent as AssignedUserId, Reason as Message, and the dispatch
            // state as its byte value.
            var payload = System.Text.Encoding.UTF8.GetBytes(
                JsonConvert.SerializeObject(new DestinationDispatchRequestStateChange
                {
                    OrganisationId = dispatchRequest.OrganisationId,
                    DestinationRequestId = dispatchRequest.DestinationRequestId,
                    AssignedUserId = dispatchRequest.UserId,
                    DestinationDispatchStateId = (byte)dispatchRequest.DispatchState,
                    Message = dispatchRequest.Reason
                }));

            var response = PerformPost($"{apiUrl}v1/destinationDispatch/changeDestinationRequestState", payload, "application/json", token, null, "Bearer").Result;

            // A 200 returns null, so a non-null result only ever comes from a 400 whose body
            // deserializes into a DestinationDispatchRequest.
            if (response.ResponseCode == HttpStatusCode.OK)
                return null;            

            if (response.ResponseCode == HttpStatusCode.BadRequest && !string.IsNullOrEmpty(response.Message))
            {
                // Check if the bad request returned an object instead of a string.
                // If it returned a string, it will thrown an exception when trying to deserialise to an object.
                try
                {
                    return JsonConvert.DeserializeObject<DestinationDispatchRequest>(response.Message);
                }
                catch
                {
                    throw new Exception(GetErrorCode(response.Message), new Exception(GetErrorMessage(response.Message)));
                }                
            }

            // Reached on every status other than 200 or 400, and on a 400 with an empty body.
            throw new Exception(GetErrorCode(response.Message), new Exception("Could not change dispatch request state. Please try again."));
        }
    }
}
