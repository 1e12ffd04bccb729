using System;

namespace DrataNix.Api.Model.v3
{
    /// <summary>
    /// Includes summary information about an asset's last known position
    /// </summary>
    public class AssetDetailed : DrataNix.Api.Model.v2.AssetDetailed
    {
        /// <summary>
        /// Number of seconds which the asset engine has been running, while connected. N.b. computed value, not actual value.
        /// </summary>
        public int RunSeconds { get; set; }
        /// <summary>
        /// The last time that a connection to the asset's device occured I.e. transmitted a location position
        /// </summary>
        public DateTime? LastConnectedUtc { get; set; }
        /// <summary>
        /// Driver's (mobile) phone number. Only available to authenticated users with the the appropriate permissions
        /// </summary>
        public string DriverMobileNumber { get; set; }

        /// <summary>
        /// Where asset is located - copied from device config 
        /// </summary>
        public Int16? Altitude { get; set; }

        /// <summary>
        /// Accuracy of last position (meters)
        /// </summary>
        public UInt16? PositionAccuracy { get; set; }

        /// <summary>
        /// SIM Card number - up to 20 chars
        /// </summary>
        public string ICCID { get; set; }

        /// <summary>
        /// Identifier on pooka of asset type fr this asset
        /// </summary>
        public int AssetTypeId { get; set; }

        /// <summary>
        /// Identifier of any default department for this asset
        /// </summary>
        public int? DepartmentId { get; set; }

        /// <summary>
        /// Internal description for this asset
        /// </summary>
        public string Description { get; set; }
    }
}
