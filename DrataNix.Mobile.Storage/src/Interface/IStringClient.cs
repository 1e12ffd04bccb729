/*
 * Contract for string settings keyed by StorageKeys, either per user or without a user.
 */
using DrataNix.Mobile.Common.Enums;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IStringClient {
        void Save(int userId, StorageKeys name, string value);
        void Save(StorageKeys name, string value);
        string Load(int userId, StorageKeys name);
        string Load(StorageKeys name);
    }
}
