/*
 * Reads, captures and deletes an asset's readings through the v3 readings route. All three calls
 * wait synchronously on the request and hand the response to one shared parser. So each returns
 * the reading list the server sends back, including after a capture or delete.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class AssetReadingService : BaseService, IAssetReadingService
    {
        public AssetReadingService(IHttpClient client) : base(client)
        {
        }

        public List<AssetReading> GetAllAssetReadings(int assetId, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v3/asset/{assetId}/readings", token, "Bearer").Result;
            return GetAssetReadings(response);
        }

        public List<AssetReading> CaptureAssetReading(AssetReading assetReading, string token, string apiUrl)
        {
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(assetReading));

            var response = PerformPost($"{apiUrl}v3/asset/{assetReading.AssetId}/readings", payload, "application/json", token, null, "Bearer").Result;
            return GetAssetReadings(response);
        }

        public List<AssetReading> DeleteAssetReading(int assetId, DateTime timeUtc, string token, string apiUrl)
        {
            // The reading is identified only by asset id and its timestamp, sent as DateTime.Ticks
            // with no time-zone conversion.
            var response = PerformDelete($"{apiUrl}v3/asset/{assetId}/readings?timeUtc={timeUtc.Ticks}", token, "Bearer").Result;
            return GetAssetReadings(response);
        }

        /// <summary>
        /// Null or 403 yields an empty list rather than null, unlike most reads in the other
        /// services here; any other status is deserialized as a reading list.
        /// </summary>
        private static List<AssetReading> GetAssetReadings(HttpResponse response)
        {
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return new List<AssetReading>();
            return JsonConvert.DeserializeObject<List<AssetReading>>(response.Message);
        }
    }
}
