/*
 * Loads the geofences of an organisation from an unversioned geofence path, either all of them or
 * up to a count within a bounding box while skipping given ids. Both return null on no response or
 * a 403.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class GeoFenceService : BaseService, IGeoFenceService
    {
        public GeoFenceService(IHttpClient client) : base(client)
        {
        }

        public List<GeoFence> LoadGeoFences(int organisationId, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}geofence/{organisationId}", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<GeoFence>>(response.Message);
        }

        public List<GeoFence> LoadGeoFencesInBounds(int organisationId, List<int> excludeGeoFenceIDs,
            int minLat, int minLong, int maxLat, int maxLong, int topX, string token, string apiUrl)
        {
            // A list of 4 and 7 gives "4,7" and an empty list gives an empty parameter; a null
            // list makes string.Join throw ArgumentNullException before any request is sent.
            var excluded = string.Join<int>(",", excludeGeoFenceIDs);

            // The bounds go as integers exactly as passed, with no check that the minimum values
            // lie below the maximum ones.
            var response = PerformGet(
                $"{apiUrl}geofence/{organisationId}/bounds?excludeGeoFenceIDs={excluded}&minLat={minLat}&minLong={minLong}&maxLat={maxLat}&maxLong={maxLong}&topX={topX}",
                token, "Bearer").Result;

            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<GeoFence>>(response.Message);
        }
    }
}
