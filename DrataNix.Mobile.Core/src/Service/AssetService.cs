/*
 * Wraps the asset endpoints: listing an organisation's assets (v2) and fetching and updating
 * detailed asset data. It sends device commands such as movement alerts, recovery mode,
 * immobilisation and enable or disable. It also reads IO maps, digital and analog IO data, and
 * speed data over a tick-encoded date range. Reads wait synchronously on the base class's request
 * and return null or an empty list when there is no response or a 403. Commands go through
 * PostCommand or DeleteCommand, which return quietly on 200 OK and throw otherwise, so callers
 * learn of failure only by exception.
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
    public class AssetService : BaseService, IAssetService
    {
        public AssetService(IHttpClient client) : base(client)
        {
        }

        public IEnumerable<Api.Model.v2.Asset> AssetsGet(int organisationId, bool tripBasedOnly, string token, string apiUrl)
        {
            // The bool is interpolated through bool.ToString, so the query reads
            // tripBasedOnly=True or tripBasedOnly=False.
            var response = PerformGet($"{apiUrl}v2/organisation/{organisationId}/assets?tripBasedOnly={tripBasedOnly}", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<Api.Model.v2.Asset>>(response.Message);
        }

        public Api.Model.v3.AssetDetailed AssetGet(int assetId, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v3/asset/{assetId}", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<Api.Model.v3.AssetDetailed>(response.Message);
        }

        public Api.Model.v3.AssetDetailed AssetDetailsPost(int assetId, AssetDetails assetDetails, string token, string apiUrl)
        {
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(assetDetails));

            var response = PerformPost($"{apiUrl}v3/asset/{assetId}/details", payload, "application/json", token, null, "Bearer").Result;
            // Three outcomes are possible. No response or 403 gives null, any other non-200 status
            // throws an Exception carrying GetErrorMessage's text, and 200 gives the deserialized
            // detailed asset.
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            if (response.ResponseCode != HttpStatusCode.OK)
                throw new Exception(GetErrorMessage(response.Message));
            return JsonConvert.DeserializeObject<Api.Model.v3.AssetDetailed>(response.Message);
        }

        public void MovementAlertPost(int assetId, string token, string apiUrl)
        {
            PostCommand($"{apiUrl}v3/asset/{assetId}/movementalert", token);
        }

        public void MovementAlertDelete(int assetId, string token, string apiUrl)
        {
            DeleteCommand($"{apiUrl}v3/asset/{assetId}/movementalert", token);
        }

        public void RecoveryModePost(int assetId, uint? expirySeconds, string token, string apiUrl)
        {
            // An expirySeconds of 300 gives "?expirySeconds=300"; null sends the command with no
            // query string.
            var expiry = expirySeconds.HasValue ? $"?expirySeconds={expirySeconds}" : string.Empty;

            PostCommand($"{apiUrl}v3/asset/{assetId}/recoverymode{expiry}", token);
        }

        public void RecoveryModeDelete(int assetId, string token, string apiUrl)
        {
            DeleteCommand($"{apiUrl}v3/asset/{assetId}/recoverymode", token);
        }

        public void ImmobiliserPost(int assetId, string token, string apiUrl)
        {
            PostCommand($"{apiUrl}v3/asset/{assetId}/immobiliser", token);
        }

        public void ImmobiliserDelete(int assetId, string token, string apiUrl)
        {
            DeleteCommand($"{apiUrl}v3/asset/{assetId}/immobiliser", token);
        }

        public void ScheduledImmobilisationPost(int assetId, uint secondsToStart, bool setActive, string token, string apiUrl)
        {
            // Both values go in the query; secondsToStart is a uint, so a negative offset cannot
            // be expressed, and setActive appears as True or False.
            PostCommand($"{apiUrl}v3/asset/{assetId}/immobiliser/scheduled?secondsToStart={secondsToStart}&setActive={setActive}", token);
        }

        public void TimedImmobilisationPost(int assetId, uint secondsToEnd, bool setActive, string token, string apiUrl)
        {
            PostCommand($"{apiUrl}v3/asset/{assetId}/immobiliser/timed?secondsToEnd={secondsToEnd}&setActive={setActive}", token);
        }

        public void EnablePost(int assetId, bool enable, string token, string apiUrl)
        {
            // Enable goes in the query as True or False, so the same route serves both enabling
            // and disabling.
            PostCommand($"{apiUrl}v3/asset/{assetId}/enable?enable={enable}", token);
        }

        public List<AssetIOBaseMap> AssetIOMapGet(int assetId, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v3/asset/{assetId}/iomaps", token, "Bearer").Result;
            // Returns an empty list, not null, on no response or 403.
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return new List<AssetIOBaseMap>();
            return JsonConvert.DeserializeObject<List<AssetIOBaseMap>>(response.Message);
        }

        public List<AssetIOData> AssetDigitalDataGet(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl)
        {
            // Both bounds are sent as DateTime.Ticks; a one-hour window spans 36000000000 ticks.
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            var response = PerformGet($"{apiUrl}v3/asset/{assetId}/iodata/digital?{start}&{end}", token, "Bearer").Result;
            // Unlike the IO map and speed reads, the digital and analog reads return null on no
            // response or 403, so callers must check for null.
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<AssetIOData>>(response.Message);
        }

        public List<AssetIOData> AssetAnalogDataGet(int assetId, byte ioId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl)
        {
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            // IoId is a byte, so the input number in the path is limited to 0–255.
            var response = PerformGet($"{apiUrl}v3/asset/{assetId}/iodata/analog/{ioId}?{start}&{end}", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<AssetIOData>>(response.Message);
        }

        public IEnumerable<AssetSpeedData> AssetSpeedDataGet(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl)
        {
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            var response = PerformGet($"{apiUrl}v3/asset/{assetId}/speed?{start}&{end}", token, "Bearer").Result;
            // Returns an empty list on no response or 403, behind the IEnumerable return type.
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return new List<AssetSpeedData>();
            return JsonConvert.DeserializeObject<List<AssetSpeedData>>(response.Message);
        }

        /// <summary>
        /// Shared by every POST command above. The body carries no command data and all parameters
        /// ride in the URL. Any status other than 200 OK becomes an Exception whose message
        /// GetErrorMessage builds from the response body.
        /// </summary>
        private void PostCommand(string url, string token)
        {
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(string.Empty));

            var response = PerformPost(url, payload, "application/json", token, null, "Bearer").Result;
            if (response.ResponseCode != HttpStatusCode.OK)
                throw new Exception(GetErrorMessage(response.Message));
        }

        /// <summary>
        /// The DELETE counterpart of PostCommand, with the same rule: 200 OK returns normally, and
        /// anything else throws.
        /// </summary>
        private void DeleteCommand(string url, string token)
        {
            var response = PerformDelete(url, token, "Bearer").Result;
            if (response.ResponseCode != HttpStatusCode.OK)
                throw new Exception(GetErrorMessage(response.Message));
        }
    }
}
