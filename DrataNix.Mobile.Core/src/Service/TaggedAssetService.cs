/*
 * Loads the detailed tagged assets of one organisation from the v2 API as a list of
 * TaggedAssetDetailed models.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class TaggedAssetService : BaseService, ITaggedAssetService
    {
        public TaggedAssetService(IHttpClient client) : base(client)
        {
        }

        public List<TaggedAssetDetailed> LoadDetailedTaggedAssets(int organisationId, string token, string apiUrl)
        {
            var response = PerformGet($"{apiUrl}v2/organisation/{organisationId}/detailedTaggedAssets", token, "Bearer").Result;
            // Null means no response or a 403; a body sent with any other status, error codes
            // included, goes to JsonConvert.
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;

            return JsonConvert.DeserializeObject<List<TaggedAssetDetailed>>(response.Message);
        }
    }
}
