/*
 * Tracks each user's progress through each checklist template in a local SQLite table, one row per
 * user and template. Save upserts that row under a lock, and LoadCompleted and LoadIncomplete
 * split a user's rows by IsComplete. Delete removes the row if present.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class ChecklistProgressClient : BaseClient<ChecklistProgress>, IChecklistProgressClient {
        public ChecklistProgressClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(int userId, ChecklistProgress checklistProgress) {
            lock (this) {
                // Matching on user and template only means a later save replaces the question
                // index, next stage and completion flag, while the row's other fields stay as
                // first written.
                var existingQuestion = Load(
                    c => c.UserId == userId && c.ChecklistTemplateId == checklistProgress.ChecklistTemplateId);

                if (existingQuestion != null) {
                    existingQuestion.ActiveQuestionIndex = checklistProgress.ActiveQuestionIndex;
                    existingQuestion.NextStage = checklistProgress.NextStage;
                    existingQuestion.IsComplete = checklistProgress.IsComplete;
                    Save(existingQuestion);
                }
                else {
                    checklistProgress.UserId = userId;
                    Save(checklistProgress);
                }
            }
        }

        public ChecklistProgress Load(int userId, int checklistId) {
            return Load(c => c.UserId == userId && c.ChecklistTemplateId == checklistId);
        }

        public List<ChecklistProgress> LoadCompleted(int userId) {
            // IsComplete is tested in the query, so together the two loads return every row of the
            // user exactly once.
            return LoadAll(c => c.UserId == userId && c.IsComplete);
        }

        public List<ChecklistProgress> LoadIncomplete(int userId) {
            return LoadAll(c => c.UserId == userId && !c.IsComplete);
        }

        public void Delete(int userId, int checklistId) {
            var progress = Load(userId, checklistId);

            if (progress != null) {
                Delete(progress.Id);
            }
        }
    }
}
