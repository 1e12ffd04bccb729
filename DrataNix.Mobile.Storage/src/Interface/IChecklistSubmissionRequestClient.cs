/*
 * Contract for submission requests per user and organisation: upsert a request, fetch the most
 * recent one for a checklist, list all, and delete by checklist.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IChecklistSubmissionRequestClient {
        void Save(int userId, ChecklistSubmissionRequest checklistAnswer);
        ChecklistSubmissionRequest LoadLatest(int userId, int organisationId, int checklistId);
        List<ChecklistSubmissionRequest> LoadAll(int userId, int organisationId);
        void Delete(int userId, int organisationId, int checklistId);
    }
}
