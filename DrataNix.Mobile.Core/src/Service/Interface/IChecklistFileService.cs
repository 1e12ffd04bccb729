/*
 * Declares two steps for checklist files: fetching signed URLs for a set of file ids, then
 * downloading their HTTP contents paired with each file id.
 */
using System.Collections.Generic;
using System.Net.Http;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IChecklistFileService
    {
        List<ChecklistFileUrl> LoadDocumentToken(int organisationId, string token, string apiUrl, int[] checklistFileIds);
        List<KeyValuePair<int, HttpContent>> LoadDocumentHttpContentsWithIDs(List<ChecklistFileUrl> checklistFileUrls);
    }
}
