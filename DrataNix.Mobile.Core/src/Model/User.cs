/*
 * Holds the signed-in user's identity, tokens, permissions and display preferences, copied from
 * the v3 API user in the constructor. A null source leaves every property at its default. The
 * constructor never sets AccessToken or TrustedDeviceToken, so they must be assigned separately.
 * NumberFormatInfo builds a new format from the invariant culture on every read and replaces only
 * the group and decimal separators.
 */
using System.Collections.Generic;
using System.Globalization;

namespace DrataNix.Mobile.Core.Model
{
    public class User
    {
        public int Id { get; set; }
        public string Email { get; set; }
        public string Firstname { get; set; }
        public string Surname { get; set; }
        public string AccessToken { get; set; }
        public string TrustedDeviceToken { get; set; }

        public string GroupSeparator { get; set; }
        public string DecimalSeparator { get; set; }
        public bool UseImperialDistance { get; set; }
        public bool UseFahrenheit { get; set; }

        public NumberFormatInfo NumberFormatInfo
        {
            get
            {
                // The invariant culture's format is read-only, so it is cloned to get a writable
                // copy and leave the shared instance unchanged.
                var numberFormatInfo = (NumberFormatInfo)CultureInfo.InvariantCulture.NumberFormat.Clone();
                numberFormatInfo.NumberGroupSeparator = GroupSeparator;
                numberFormatInfo.NumberDecimalSeparator = DecimalSeparator;

                return numberFormatInfo;
            }
        }

        public bool IsEnabled { get; set; }
        public bool IsSuspended { get; set; }
        public List<int> PermissionIds { get; set; }

        public int? DriverId { get; set; }

        public User(DrataNix.Api.Model.v3.User user)
        {
            if (user == null)
                return;

            Id = user.Id;
            Email = user.Email;
            Firstname = user.Firstname;
            Surname = user.Surname;
            PermissionIds = user.PermissionIds;
            UseImperialDistance = user.UseImperialDistance;
            UseFahrenheit = user.UseFahrenheit;
            GroupSeparator = user.GroupSeparator;
            DecimalSeparator = user.DecimalSeparator;
            IsEnabled = user.IsEnabled;
            IsSuspended = user.IsSuspended;

            DriverId = user.DriverId;
        }
    }
}
