/*
 * Wraps the checklist endpoints of the remote API: loading templates, loading submissions by
 * asset, by template or by id, posting a filled-in submission and uploading a photo for one. Each
 * URL is built by appending a versioned path straight onto apiUrl, so apiUrl has to end with a
 * slash. Every call except the image upload goes through the inherited PerformGet or PerformPost
 * with the token under the Bearer scheme, blocks on .Result, and turns the response body into API
 * model objects with JsonConvert. The image upload builds its own multipart request and HttpClient
 * and is awaited.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class ChecklistService : BaseService, IChecklistService
    {
        public ChecklistService(IHttpClient client) : base(client)
        {
        }

        public ChecklistTemplatesVersioned LoadChecklists(int organisationId, string token, string apiUrl, int[] checklistTemplateIds = null)
        {
            var orgId = $"organisationId={organisationId}";
            // With ids {3, 8} the parameter becomes checklistTemplateIds=3,8; with null it is the
            // empty string, so the query ends with a bare & after the organisation id.
            var checklistTemplateIdsUrlParameter = checklistTemplateIds == null ? string.Empty : $"checklistTemplateIds={string.Join(",", checklistTemplateIds)}";

            var response = PerformGet($"{apiUrl}v1/checklistTemplates?{orgId}&{checklistTemplateIdsUrlParameter}", token, "Bearer").Result;
            // Only a missing response or a 403 gives null; a body returned with any other status,
            // error codes included, goes to the deserializer.
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<ChecklistTemplatesVersioned>(response.Message);
        }

        public bool UploadChecklistSubmissionRequest(ChecklistSubmissionRequest checklistSubmissionRequest, string token, string apiUrl)
        {
            var payload = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(checklistSubmissionRequest));
            var response = PerformPost($"{apiUrl}v1/checklistSubmission", payload, "application/json", token, null, "Bearer").Result;
            // Only a 200 counts as success, so any other code, 201 included, returns false.
            return response.ResponseCode == HttpStatusCode.OK;
        }

        public async Task<string> UploadChecklistImage(int organisationId, int checklistId, StorageItemEnums storageItemEnum, byte[] imageBytes, string token, string apiUrl)
        {
            // The boundary is fixed, the single part is named "filename" with file name
            // photo.jpeg, and its content type is octet-stream whatever the bytes hold.
            var multiContent = new MultipartFormDataContent("----Boundary");
            var fileContent = new ByteArrayContent(imageBytes);
            fileContent.Headers.Add("Content-Type", "application/octet-stream");
            multiContent.Add(fileContent, "filename", "photo.jpeg");

            // The checklistId argument fills the checklistTemplateId query parameter and the enum
            // goes as its byte value; ExpectContinue false makes the client send the body at once
            // instead of first waiting for a 100 Continue reply.
            var message = new HttpRequestMessage(HttpMethod.Post, $"{apiUrl}v1/fileSubmission?organisationId={organisationId}&checklistTemplateId={checklistId}&storageItemEnum={(byte)storageItemEnum}")
            {
                Headers = { ExpectContinue = false },
                Content = multiContent
            };

            var httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + token);
            try
            {
                // ResponseContentRead makes SendAsync finish only once the body is buffered; a
                // non-success status returns null and a success returns the body text.
                var response = await httpClient.SendAsync(message, HttpCompletionOption.ResponseContentRead, System.Threading.CancellationToken.None);
                var responseStatusCode = response.StatusCode;
                if (!response.IsSuccessStatusCode)
                    return null;
                var responseBodyAsText = response.Content;

                return responseBodyAsText?.ReadAsStringAsync().Result;
            }
            catch (Exception e)
            {
                // Any exception while sending or reading is only written to the console, and
                // control falls through to return null, the same result as a non-success status.
                Console.WriteLine(e.Message);
            }

            return null;
        }

        public List<ChecklistSubmission> LoadChecklistSubmissionsByAsset(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl)
        {
            // Dates go as DateTime.Ticks, 100-nanosecond units, so one second adds 10,000,000 to
            // the value; the values are used as given, with no conversion to UTC.
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            var response = PerformGet($"{apiUrl}v1/checklistSubmissions/{assetId}?{start}&{end}&loadImageUrls=true", token, "Bearer").Result;

            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;

            return JsonConvert.DeserializeObject<List<ChecklistSubmission>>(response.Message);
        }

        public List<ChecklistSubmission> LoadChecklistSubmissionsByTemplate(int checklistTemplateId, int organisationId, DateTime startDateUtc, DateTime endDateUtc,
            string token, string apiUrl)
        {
            var orgId = $"organisationId={organisationId}";
            var start = $"startDateUtc={startDateUtc.Ticks}";
            var end = $"endDateUtc={endDateUtc.Ticks}";

            var response = PerformGet($"{apiUrl}v1/checklistSubmissions/template/{checklistTemplateId}?{orgId}&{start}&{end}&loadImageUrls=true", token, "Bearer").Result;

            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;

            return JsonConvert.DeserializeObject<List<ChecklistSubmission>>(response.Message);
        }

        public ChecklistSubmission LoadChecklistSubmission(int checklistSubmissionId, int organisationId, int checklistTemplateId, int assetId, string token, string apiUrl)
        {
            var orgId = $"organisationId={organisationId}";
            var tempId = $"checklistTemplateId={checklistTemplateId}";
            var assetIdParameter = $"assetId={assetId}";

            // Names one submission by id in the path, with organisation, template and asset as
            // query parameters, and follows the same null rules as the loaders above.
            var response = PerformGet($"{apiUrl}v1/checklistSubmission/{checklistSubmissionId}?{orgId}&{tempId}&{assetIdParameter}&loadImageUrls=true", token, "Bearer").Result;

            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<ChecklistSubmission>(response.Message);
        }
    }
}
