/*
 * Contract for storing answers per user, checklist and question: upsert, fetch one or all of a
 * checklist, and delete one answer or every answer of a checklist.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IChecklistAnswerClient {
        void Save(int userId, ChecklistAnswer checklistAnswer);
        ChecklistAnswer Load(int userId, int checklistId, int questionId);
        List<ChecklistAnswer> LoadAll(int userId, int checklistId);
        void Delete(int userId, int checklistId, int questionId);
        void DeleteAll(int userId, int checklistId);
    }
}
