/*
 * Contract for per-user checklist progress: upsert progress for a checklist, fetch it, list
 * completed or incomplete checklists, and delete a checklist's progress.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IChecklistProgressClient {
        void Save(int userId, ChecklistProgress checklistProgress);
        ChecklistProgress Load(int userId, int checklistId);
        List<ChecklistProgress> LoadCompleted(int userId);
        List<ChecklistProgress> LoadIncomplete(int userId);
        void Delete(int userId, int checklistId);
    }
}
