/*
 * Fetches the list of available API endpoints from a discovery address read from configuration,
 * optionally narrowed by partner id. The synchronous GetApiDetails waits on the async version, so
 * both return the same array or null.
 */
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class ApiService : BaseService, IApiService
    {
        private readonly IConfigurationHelper _configurationHelper;

        public ApiService(IHttpClient client, IConfigurationHelper configurationHelper) : base(client)
        {
            _configurationHelper = configurationHelper;
        }

        /// <summary>
        /// Waits on the task through .Result, which blocks the calling thread; exceptions surface
        /// wrapped in an AggregateException.
        /// </summary>
        public IEnumerable<ApiDetail> GetApiDetails(int? partnerId)
        {
            return GetApiDetailsAsync(partnerId).Result;
        }

        public async Task<ApiDetail[]> GetApiDetailsAsync(int? partnerId)
        {
            // Region discovery address: the app's ApiDiscoveryUrl setting
            var partner = partnerId.HasValue ? $"?partnerId={partnerId}" : string.Empty;

            // PartnerId 12 appends "?partnerId=12", and null appends nothing. No token is passed
            // here, unlike the other services in this folder. Only a missing response or 403
            // yields null; other statuses go on to deserialization.
            var response = await PerformGet($"{_configurationHelper.GetValue("ApiDiscoveryUrl")}{partner}");
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<ApiDetail[]>(response.Message);
        }
    }
}
