/*
 * Server-side user record. Only Id, Email, the names and the enabled and suspended flags reach
 * JSON. The password hash and salt, organisation links, permissions, locale settings, time zone,
 * driver link, two-factor state and login-attempt state carry [JsonIgnore], so Newtonsoft neither
 * writes nor reads them.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class User
    {
        public int Id { get; set; }

        public string Email { get; set; }

        public string Firstname { get; set; }

        public string Surname { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsSuspended { get; set; }

        [JsonIgnore]
        public byte[] PasswordHash { get; set; }

        [JsonIgnore]
        public byte[] PasswordSalt { get; set; }

        [JsonIgnore]
        public int HomeOrganisationId { get; set; }

        [JsonIgnore]
        public int? AddressBookId { get; set; }

        [JsonIgnore]
        public List<string> Permissions { get; set; }

        [JsonIgnore]
        public List<int> PermissionIds { get; set; }

        // Copied from Profile
        [JsonIgnore]
        public bool UseImperialDistance { get; set; }

        [JsonIgnore]
        public bool UseFahrenheit { get; set; }

        [JsonIgnore]
        public string GroupSeparator { get; set; }

        [JsonIgnore]
        public string DecimalSeparator { get; set; }

        [JsonIgnore]
        public TimeZoneInfo TimeZoneInfo { get; set; }

        [JsonIgnore]
        public List<Organisation> MappedOrganisations { get; set; }

        [JsonIgnore]
        public int? DriverId { get; set; }

        [JsonIgnore]
        public bool TwoFactorEnabled { get; set; }

        [JsonIgnore]
        public byte[] TwoFactorToken { get; set; }

        [JsonIgnore]
        public int LoginAttempts { get; set; }

        [JsonIgnore]
        public bool ExceededMaxLoginAttempts { get; set; }
        
        /// <summary>
        /// Starts the three lists empty so callers can add to Permissions, PermissionIds and
        /// MappedOrganisations without a null check; the other reference fields, such as
        /// PasswordHash and TimeZoneInfo, stay null until set.
        /// </summary>
        public User()
        {
            Permissions = new List<string>();
            PermissionIds = new List<int>();
            MappedOrganisations = new List<Organisation>();
        }
    }
}
