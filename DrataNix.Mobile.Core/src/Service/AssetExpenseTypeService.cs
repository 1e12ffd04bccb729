/*
 * Fetches the expense types defined for an organisation from the v3 API, returning null when there
 * is no response or the server answers 403 Forbidden.
 */
using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class AssetExpenseTypeService : BaseService, IAssetExpenseTypeService
    {
        public AssetExpenseTypeService(IHttpClient client) : base(client)
        {
        }

        public List<AssetExpenseType> ExpenseTypesGet(int organisationId, string token, string apiUrl)
        {
            // ApiUrl is joined to "v3/" with no separator, so it needs a trailing slash for the
            // route to form.
            var response = PerformGet($"{apiUrl}v3/organisation/{organisationId}/expensetypes", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<AssetExpenseType>>(response.Message);
        }
    }
}
