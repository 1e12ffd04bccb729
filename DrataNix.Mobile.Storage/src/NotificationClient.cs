/*
 * Stores notifications per user and server code in a local SQLite table. Save writes through
 * BaseClient, and DeleteRead removes a user's read notifications for one server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class NotificationClient : BaseClient<Notification>, INotificationClient {
        public NotificationClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(Notification value) {
            // The base. prefix keeps this call from binding back to Save(Notification) here and
            // recursing.
            base.Save(value);
        }

        public void DeleteRead(int userId, string serverCode) {
            // UserId and Read are filtered in the query, and the server code is then matched in
            // memory ignoring case. LoadAll, by contrast, compares the server code inside the
            // query.
            var readNotifications = LoadAll(x => x.UserId == userId && x.Read).Where(n =>
                n.ServerCode.Equals(serverCode, StringComparison.OrdinalIgnoreCase)).ToList();

            if (readNotifications.Count == 0) {
                return;
            }

            foreach (var notification in readNotifications) {
                Delete(notification.Id);
            }
        }

        public List<Notification> LoadAll(int userId, string serverCode) {
            return LoadAll(x => x.UserId == userId && x.ServerCode == serverCode);
        }
    }
}
