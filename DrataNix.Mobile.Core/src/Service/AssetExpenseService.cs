/*
 * Wraps the v3 asset expense endpoints: listing an asset's expenses over a date range, and
 * creating, updating or deleting a single expense. Each call builds its URL from the caller's API
 * base URL and sends the token as a Bearer credential, waiting synchronously on the base class's
 * request task. The list read returns null on no response or 403, and the writes return true only
 * for 200 OK.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class AssetExpenseService : BaseService, IAssetExpenseService
    {
        public AssetExpenseService(IHttpClient client) : base(client)
        {
        }

        public List<AssetExpense> ExpensesGet(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl)
        {
            // Dates travel as DateTime.Ticks, counts of 100-nanosecond intervals, so one second
            // past DateTime.MinValue is sent as 10000000. Ticks ignores Kind, so nothing is
            // converted to UTC here.
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            var response = PerformGet($"{apiUrl}v3/asset/{assetId}/expenses?{start}&{end}", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<AssetExpense>>(response.Message);
        }

        public bool ExpenseCapture(AssetExpense assetExpense, string token, string apiUrl)
        {
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(assetExpense));

            // The asset id in the route is taken from the expense object, so no separate asset id
            // is passed; any status but 200 OK, such as 201, returns false.
            var response = PerformPost($"{apiUrl}v3/asset/{assetExpense.AssetId}/expenses", payload, "application/json", token, null, "Bearer").Result;
            return response.ResponseCode == HttpStatusCode.OK;
        }

        public bool ExpenseUpdate(AssetExpense assetExpense, string token, string apiUrl)
        {
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(assetExpense));

            // Both the asset id and the expense id come from the object, and the same pair
            // addresses the delete below.
            var response = PerformPatch($"{apiUrl}v3/asset/{assetExpense.AssetId}/expenses/{assetExpense.ExpenseId}", payload, "application/json", token, null, "Bearer").Result;
            return response.ResponseCode == HttpStatusCode.OK;
        }

        public bool ExpenseDelete(AssetExpense assetExpense, string token, string apiUrl)
        {
            var response = PerformDelete($"{apiUrl}v3/asset/{assetExpense.AssetId}/expenses/{assetExpense.ExpenseId}", token, "Bearer").Result;
            return response.ResponseCode == HttpStatusCode.OK;
        }
    }
}
