/*
 * Wraps a v2 API asset as a mobile-side asset that adds a map icon name. The constructor copies
 * the wrapped asset's fields onto this instance, and IconName derives its result from InTrip,
 * InOrEnteringRecoveryMode, SpeedLocalized and Heading.
 */
using v2 = DrataNix.Api.Model.v2;

namespace DrataNix.Mobile.Core.Model
{
    public class Asset : v2.Asset
    {
        /// <summary>
        /// Checks recovery first, then movement. Example: InTrip true, speed 40 and Heading 90 give
        /// "90". InTrip null with recovery skips both recovery cases and returns "stop".
        /// </summary>
        public string IconName
        {
            get
            {
                if (InTrip.GetValueOrDefault() && InOrEnteringRecoveryMode)
                {
                    return "recovery_trip";
                }
                else if (InTrip == false && InOrEnteringRecoveryMode)
                {
                    return "recovery_no_trip";
                }
                else if (InTrip.GetValueOrDefault() && SpeedLocalized == 0)
                {
                    return "stationary";
                }
                else if (InTrip.GetValueOrDefault() && SpeedLocalized > 0)
                {
                    // A moving in-trip asset is identified by its heading text rather than a fixed
                    // name.
                    return Heading.ToString();
                }

                return "stop";
            }
        }

        /// <summary>
        /// Copies the source asset's fields onto this instance.
        /// </summary>
        public Asset(v2.Asset asset)
        {
            // A null source returns early and leaves every property at its default.
            if (asset == null)
            {
                return;
            }
            
            Id = asset.Id;
            Name = asset.Name;
            StatusHumanized = asset.StatusHumanized;
            SpeedLocalized = asset.SpeedLocalized;
            InTrip = asset.InTrip;
            BatteryLevelStatus = asset.BatteryLevelStatus;
            Heading = asset.Heading;
            LastConnectedUtc = asset.LastConnectedUtc;
            DeviceTypeId = asset.DeviceTypeId;
            AssetTypeId = asset.AssetTypeId;
            DepartmentId = asset.DepartmentId;
            ProjectId = asset.ProjectId;
            LastLatitude = asset.LastLatitude;
            LastLongitude = asset.LastLongitude;
            AllocatedDriverId = asset.AllocatedDriverId;
            DeviceTypeId = asset.DeviceTypeId;
            IsEnabled = asset.IsEnabled;
            Code = asset.Code;
            DeviceSerial = asset.DeviceSerial;
            InOrEnteringRecoveryMode = asset.InOrEnteringRecoveryMode;
            ImmobilisedOrAboutToBeImmobilised = asset.ImmobilisedOrAboutToBeImmobilised;
        }
    }
}
