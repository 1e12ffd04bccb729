/*
 * Contract for fetching checklist file URLs by organisation and ids, loading each document's HTTP
 * content keyed by id, and then saving the chosen files under a root path asynchronously.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IChecklistFileProvider
    {
        List<KeyValuePair<int, HttpContent>> LoadDocumentHttpContentsWithIds(List<ChecklistFileUrl> checklistFileUrls);
        Task<bool> SaveHttpsContentToPath(string rootFilePath, List<KeyValuePair<int, HttpContent>> documentHttpContent, List<ChecklistFile> selectedChecklistFiles);
        List<ChecklistFileUrl> LoadChecklistFileURLs(int organisationId, int[] checklistFileIds);
    }
}
