/*
 * Stores named string values per user in a local SQLite table, with names taken from StorageKeys.
 * Values without a user are stored under user id 0, and each save replaces the value for its user
 * and name.
 */
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class StringClient : BaseClient<StringValue>, IStringClient {
        public StringClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        private void Save(int userId, string name, string value) {
            lock (this) {
                // User and name form the key, so a second save of the same key overwrites Value on
                // the existing row.
                var dict = Load(x => x.UserId == userId && x.Name == name) ?? new StringValue();

                dict.Value = value;
                dict.UserId = userId;
                dict.Name = name;
                Save(dict);
            }
        }

        public string Load(int userId, string name) {
            var dict = Load(x => x.UserId == userId && x.Name == name);

            return dict?.Value;
        }

        public void Save(StorageKeys name, string value) {
            Save(0, name, value);
        }

        public void Save(int userId, StorageKeys name, string value) {
            // The enum member's name is the stored key, so renaming a member leaves earlier values
            // unreachable.
            Save(userId, name.ToString(), value);
        }

        public string Load(int userId, StorageKeys name) {
            return Load(userId, name.ToString());
        }

        public string Load(StorageKeys name) {
            return Load(0, name.ToString());
        }
    }
}
