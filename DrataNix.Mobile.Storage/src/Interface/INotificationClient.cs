/*
 * Contract for stored notifications: save one, list a user's notifications for a server code, and
 * delete read ones.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface INotificationClient {
        void Save(Notification value);
        List<Notification> LoadAll(int userId, string serverCode);
        void DeleteRead(int userId, string serverCode);
    }
}
