/*
 * Keeps one checklist answer per user, checklist template and question in a local SQLite table via
 * BaseClient. Save upserts on that triple, and the loads read one answer or all answers of a
 * template. The delete methods look rows up first and then remove them by Id.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class ChecklistAnswerClient : BaseClient<ChecklistAnswer>, IChecklistAnswerClient {
        public ChecklistAnswerClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(int userId, ChecklistAnswer checklistAnswer) {
            lock (this) {
                // The key is user, template and question, so a second answer to the same question
                // replaces Value and Severity on the stored row rather than adding a row.
                var existingAnswer = Load(
                    c => c.UserId == userId &&
                              c.ChecklistTemplateId == checklistAnswer.ChecklistTemplateId &&
                              c.ChecklistQuestionId == checklistAnswer.ChecklistQuestionId);

                if (existingAnswer != null) {
                    existingAnswer.Value = checklistAnswer.Value;
                    existingAnswer.Severity = checklistAnswer.Severity;
                    Save(existingAnswer);
                }
                else {
                    // New answers take the user id passed in, overwriting whatever UserId the
                    // caller set.
                    checklistAnswer.UserId = userId;
                    Save(checklistAnswer);
                }
            }
        }

        public ChecklistAnswer Load(int userId, int checklistId, int questionId) {
            return Load(c =>
                c.UserId == userId && c.ChecklistTemplateId == checklistId && c.ChecklistQuestionId == questionId);
        }

        public List<ChecklistAnswer> LoadAll(int userId, int checklistId) {
            return LoadAll(c => c.UserId == userId && c.ChecklistTemplateId == checklistId);
        }

        public void Delete(int userId, int checklistId, int questionId) {
            // Nothing is deleted when no answer matches.
            var answers = Load(userId, checklistId, questionId);

            if (answers != null) {
                Delete(answers.Id);
            }
        }

        public void DeleteAll(int userId, int checklistId) {
            // Deletes every answer of the template for the user, one row per call; nothing happens
            // when none match.
            var answers = LoadAll(userId, checklistId);

            if (answers == null) {
                return;
            }

            foreach (var answer in answers) {
                Delete(answer.Id);
            }
        }
    }
}
