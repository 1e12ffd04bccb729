using System.Collections.Generic;

namespace DrataNix.Api.Model.v3
{
    /// <summary>
    /// Summary information about the current user. Returned from GET v3/User
    /// </summary>
    public class User : DrataNix.Api.Model.User
    {
        // Copied from Profile
        /// <summary>
        /// Profile/locale setting to control display of distances in v3. If true, imperial/miles must be used in UI, if false use kms/metres
        /// </summary>
        public bool UseImperialDistance { get; set; }

        /// <summary>
        /// Profile/locale setting to control display of temperatures in v3. If true, fahrenheit must be used in UI, if false use celsius
        /// </summary>
        public bool UseFahrenheit { get; set; }

        /// <summary>
        /// Profile/locale setting to control rendering of 000 separations (e.g. 10,000.00 vs 10 000,00) as a string. This value should be used in UI when rendering. N.b. multi-char strings may be possible (if set by the user) so this value is available as a string.
        /// </summary>
        public string GroupSeparator { get; set; }

        /// <summary>
        /// Profile/locale setting to control displaying of fractions (e.g. 10,000.00 vs 10,000.00) as a string. This value should be used in UI when rendering. N.b. multi-char strings may be possible (if set by the user) so this value is available as a string.
        /// </summary>
        public string DecimalSeparator { get; set; }

        /// <summary>
        /// Like the profile settings above, this hides a base property marked JsonIgnore, so this
        /// copy is serialised. The base and derived copies are separate, and the base constructor
        /// fills only the base list, so this one starts null.
        /// </summary>
        public List<int> PermissionIds { get; set; }

        /// <summary>
        /// Hides the base DriverId the same way; a value set through a base User reference does not
        /// show here.
        /// </summary>
        public int? DriverId { get; set; }
    }
}
