/*
 * Turns checklist file ids into file content in two steps. LoadDocumentToken asks the v1 API for a
 * signed URL per file. LoadDocumentHttpContentsWithIDs then fetches each URL and pairs its content
 * with the file id. The second method takes the first one's result type as its input.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Utils.Http;

namespace DrataNix.Mobile.Core.Service
{
    public class ChecklistFileService : BaseService, IChecklistFileService
    {
        public ChecklistFileService(IHttpClient client) : base(client)
        {
        }

        public List<ChecklistFileUrl> LoadDocumentToken(int organisationId, string token, string apiUrl, int[] checklistFileIds)
        {
            var orgId = $"organisationId={organisationId}";
            // Ids are comma-joined, so {3, 7, 9} becomes checklistFileIds=3,7,9; string.Join
            // throws ArgumentNullException on a null array.
            var fileIds = $"checklistFileIds={string.Join(",", checklistFileIds)}";

            var response = PerformGet($"{apiUrl}v1/checklistFiles/urls?{orgId}&{fileIds}", token, "Bearer").Result;
            if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                return null;
            return JsonConvert.DeserializeObject<List<ChecklistFileUrl>>(response.Message);
        }

        public List<KeyValuePair<int, HttpContent>> LoadDocumentHttpContentsWithIDs(List<ChecklistFileUrl> checklistFileUrls)
        {
            var contents = new List<KeyValuePair<int, HttpContent>>();

            // Files are fetched one after another. An entry with no response or 403 is skipped, so
            // the result can be shorter than the input while keeping input order for the rest.
            foreach (var checklistFileUrl in checklistFileUrls)
            {
                // The signed URL carries its own access, no token is sent
                var response = PerformGet(checklistFileUrl.SasSignedUrl, null, "Bearer").Result;
                if (response == null || response.ResponseCode == HttpStatusCode.Forbidden)
                    continue;
                contents.Add(new KeyValuePair<int, HttpContent>(checklistFileUrl.ChecklistFileId, response.Content));
            }

            return contents;
        }
    }
}
