/*
 * Represents one mobile app installation registered to a user, with its push token, app, platform,
 * state flags and failure time, and defines equality over a chosen subset of its fields.
 */
using System;

namespace DrataNix.Api.Model.v3
{
    public class AppInstallation
    {
        public int UserId { get; set; }
        public int TokenId { get; set; }
        public string FCMToken { get; set; }
        public string DeviceIdentifier { get; set; }
        public Enums.MobileAppNames MobileApp { get; set; }
        public string Name { get; set; }
        public string DeviceDetail { get; set; }
        public byte PlatformId { get; set; }
        public DateTime RegisteredUtc { get; set; }       
        public bool IsEnabled { get; set; }
        public bool IsActive { get; set; }
        public bool HasFailed { get; set; }
        public DateTime? FailedUtc { get; set; }
        public bool EndOfTripEnabled { get; set; }

        /// <summary>
        /// Returns false for null or any other type, since the is check fails for both. Otherwise
        /// it compares only UserId, FCMToken, Name, IsEnabled and EndOfTripEnabled, using ordinal
        /// string equality. Two installations that differ only in TokenId, DeviceIdentifier or
        /// FailedUtc therefore count as equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (!(obj is AppInstallation))
                return false;

            var appInstallation = (AppInstallation)obj;
            // These fields are modifiable on the AppInstallation object in Xamarin app, so are checked for changes
            return (UserId == appInstallation.UserId && FCMToken == appInstallation.FCMToken && Name == appInstallation.Name && IsEnabled == appInstallation.IsEnabled && EndOfTripEnabled == appInstallation.EndOfTripEnabled);
        }
    }
}
