using System;
using DrataNix.Api.Model.Enums;

namespace DrataNix.Mobile.Droid.Ui.Helper
{
    /// <summary>
    /// How recently an asset's tracking device reported to the server.
    /// </summary>
    public static class Device
    {
        // A device in trip reports every few minutes; the satellite devices far less often.
        private static readonly TimeSpan RecentConnection = TimeSpan.FromMinutes(10);
        private static readonly TimeSpan RecentSatelliteConnection = TimeSpan.FromHours(1);

        // Every device reports at least once a day, in trip or not.
        private static readonly TimeSpan OverdueConnection = TimeSpan.FromDays(1);

        /// <summary>
        /// A missing timestamp counts as not recent. For example, a report 45 minutes ago is recent
        /// for a SmartOne, SmartOneC or SPOT device but not for any other type.
        /// </summary>
        public static bool ConnectedRecently(DateTime? lastConnectedUtc, int deviceTypeId)
        {
            if (!lastConnectedUtc.HasValue)
            {
                return false;
            }

            var isSatellite = deviceTypeId == (int)DeviceTypes.SmartOne || deviceTypeId == (int)DeviceTypes.SmartOneC || deviceTypeId == (int)DeviceTypes.SPOT;
            return DateTime.UtcNow - lastConnectedUtc.Value <= (isSatellite ? RecentSatelliteConnection : RecentConnection);
        }

        /// <summary>
        /// A missing timestamp counts as overdue. Exactly one day is not yet overdue. The input is
        /// compared with UtcNow, so it must be UTC.
        /// </summary>
        public static bool ConnectionOverdue(DateTime? lastConnectedUtc)
        {
            return !lastConnectedUtc.HasValue || DateTime.UtcNow - lastConnectedUtc.Value > OverdueConnection;
        }
    }
}
