/*
 * Caches a user's whole versioned checklist template set as one JSON string in a single SQLite row
 * per user. Save writes that string and Load parses it back.
 */
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class ChecklistClient : BaseClient<Checklist>, IChecklistClient {
        public ChecklistClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(int userId, ChecklistTemplatesVersioned value) {
            lock (this) {
                var checklist = Load(x => x.UserId == userId) ?? new Checklist();

                checklist.Checklists = JsonConvert.SerializeObject(value);
                checklist.UserId = userId;
                Save(checklist);
            }
        }

        public ChecklistTemplatesVersioned Load(int userId) {
            try {
                var value = Load(x => x.UserId == userId);

                // When no row exists, value is null and reading Checklists throws. That case and
                // malformed JSON both land in the catch and yield null.
                return JsonConvert.DeserializeObject<ChecklistTemplatesVersioned>(value.Checklists);
            }
            catch {
                return null;
            }
        }
    }
}
