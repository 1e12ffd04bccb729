/*
 * Reads trips and location point data from the v3 API and updates a trip's project, type, comment
 * and business flag. List loaders return null on no response or a 403, while point loaders return
 * an empty array in that case. Each setter posts the JSON empty string as body with its value in
 * the query and returns true only on a 200. Date ranges travel as DateTime.Ticks.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class TripService : BaseService, ITripService
    {
        public TripService(IHttpClient client) : base(client)
        {
        }

        public List<Trip> LoadForAsset(int organisationId, int assetId, DateTime startDateUtc, DateTime endDateUtc,
            string token, string apiUrl)
        {
            // Ticks count 100-nanosecond units, so a one-hour range spans 36,000,000,000 ticks;
            // the values are sent as given, with no conversion to UTC.
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            // organisationId is accepted but not placed in this URL; the asset id in the path
            // selects the trips.
            var response = PerformGet($"{apiUrl}v3/asset/{assetId}/trips?{start}&{end}", token, "Bearer").Result;

            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;

            return JsonConvert.DeserializeObject<List<Trip>>(response.Message);
        }

        public List<Trip> LoadForDriver(int driverId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl)
        {
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            var response = PerformGet($"{apiUrl}v3/driver/{driverId}/trips?{start}&{end}", token, "Bearer").Result;

            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;

            return JsonConvert.DeserializeObject<List<Trip>>(response.Message);
        }

        /// <summary>
        /// The points arrive as a jagged array of doubles, one inner array per row the server
        /// sends; maxNumberOfPoints and lastDataPoint are passed through unchanged.
        /// </summary>
        public double[][] LoadPoints(int tripId, int maxNumberOfPoints, long lastDataPoint, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v3/trip/{tripId}/points?maxNumberOfPoints={maxNumberOfPoints}&lastDataPoint={lastDataPoint}", token, "Bearer").Result;

            // An empty array rather than null lets callers loop over the result without a null
            // check.
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return new double[0][];

            return JsonConvert.DeserializeObject<double[][]>(response.Message);
        }

        public double[][] LoadAssetHistoryPoints(int assetId, DateTime startDateTimeUtc, DateTime endDateTimeUtc,
            int maxNumberOfPoints, long lastDataId, string token, string apiUrl)
        {
            // The raw tick counts go straight into the query as the start and end parameters.
            var start = startDateTimeUtc.Ticks;
            var end = endDateTimeUtc.Ticks;

            var response = PerformGet($"{apiUrl}v3/trip/{assetId}/history?startDateTimeUtc={start}&endDatetimeUtc={end}&maxNumberOfPoints={maxNumberOfPoints}&lastDataId={lastDataId}", token, "Bearer").Result;

            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return new double[0][];

            return JsonConvert.DeserializeObject<double[][]>(response.Message);
        }

        public bool AssignProject(int tripId, int projectId, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            var response = PerformPost($"{apiUrl}v3/trip/{tripId}/project?projectId={projectId}", payload, "application/json", token, null, "Bearer").Result;
            // Any status other than 200, including other 2xx codes, returns false.
            return response.ResponseCode == HttpStatusCode.OK;
        }

        public bool AssignType(int tripId, int tripTypeId, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            var response = PerformPost($"{apiUrl}v3/trip/{tripId}/type?tripTypeId={tripTypeId}", payload, "application/json", token, null, "Bearer").Result;
            return response.ResponseCode == HttpStatusCode.OK;
        }

        public bool AssignComment(int tripId, string comment, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            // WebUtility.UrlEncode turns "late start" into "late+start"; a null comment encodes to
            // null and interpolates as an empty parameter.
            var response = PerformPost($"{apiUrl}v3/trip/{tripId}/comment?comment={WebUtility.UrlEncode(comment)}", payload, "application/json", token, null, "Bearer").Result;
            return response.ResponseCode == HttpStatusCode.OK;
        }

        public bool AssignDesignation(int tripId, bool isBusiness, string token, string apiUrl)
        {
            var payload = System.Text.Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            // isBusiness renders as True or False in the query.
            var response = PerformPost($"{apiUrl}v3/trip/{tripId}/designation?isBusiness={isBusiness}", payload, "application/json", token, null, "Bearer").Result;
            return response.ResponseCode == HttpStatusCode.OK;
        }
    }
}
