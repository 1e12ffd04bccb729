/*
 * Stores checklist submission requests locally per user, organisation and template, allowing
 * several runs of the same template told apart by start time. Save upserts on user, organisation,
 * template and StartedDateTimeUtc. LoadLatest picks the run with the newest start time, and Delete
 * removes only that newest run.
 */
using System.Collections.Generic;
using System.Linq;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class ChecklistSubmissionRequestClient : BaseClient<ChecklistSubmissionRequest>,
        IChecklistSubmissionRequestClient {
        public ChecklistSubmissionRequestClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(int userId, ChecklistSubmissionRequest checklistSubmissionRequest) {
            lock (this) {
                // Because the start time is part of the key, two saves with an equal
                // StartedDateTimeUtc update one row, while a different start time inserts a second
                // row for the same template.
                var existingChecklistSubmissionRequest = Load(
                    c => c.UserId == userId
                              && c.OrganisationId == checklistSubmissionRequest.OrganisationId
                              && c.ChecklistTemplateId == checklistSubmissionRequest.ChecklistTemplateId
                              && c.StartedDateTimeUtc == checklistSubmissionRequest.StartedDateTimeUtc);

                if (existingChecklistSubmissionRequest != null) {
                    // Only asset, project, finish time and location are copied. The start time
                    // copy writes back the value the match already required.
                    existingChecklistSubmissionRequest.AssetId = checklistSubmissionRequest.AssetId;
                    existingChecklistSubmissionRequest.ProjectId = checklistSubmissionRequest.ProjectId;
                    existingChecklistSubmissionRequest.StartedDateTimeUtc = checklistSubmissionRequest.StartedDateTimeUtc;
                    existingChecklistSubmissionRequest.FinishedDateTimeUtc =
                        checklistSubmissionRequest.FinishedDateTimeUtc;
                    existingChecklistSubmissionRequest.Latitude = checklistSubmissionRequest.Latitude;
                    existingChecklistSubmissionRequest.Longitude = checklistSubmissionRequest.Longitude;
                    Save(existingChecklistSubmissionRequest);
                }
                else {
                    checklistSubmissionRequest.UserId = userId;
                    Save(checklistSubmissionRequest);
                }
            }
        }

        public ChecklistSubmissionRequest LoadLatest(int userId, int organisationId, int checklistId) {
            // The filter runs in SQLite and the ordering in memory; with no rows, FirstOrDefault
            // gives null.
            return LoadAll(c =>
                    c.UserId == userId &&
                    c.OrganisationId == organisationId &&
                    c.ChecklistTemplateId == checklistId
                ).OrderByDescending(c => c.StartedDateTimeUtc)
                .FirstOrDefault();
        }

        public List<ChecklistSubmissionRequest> LoadAll(int userId, int organisationId) {
            return LoadAll(c => c.UserId == userId && c.OrganisationId == organisationId);
        }

        public void Delete(int userId, int organisationId, int checklistId) {
            // With runs started at two different times for one template, only the later one is
            // deleted and the earlier run stays.
            var checklistSubmissionRequest = LoadLatest(userId, organisationId, checklistId);

            if (checklistSubmissionRequest != null) {
                Delete(checklistSubmissionRequest.Id);
            }
        }
    }
}
