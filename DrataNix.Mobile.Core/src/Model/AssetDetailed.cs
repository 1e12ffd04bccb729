/*
 * Extends the base asset model with detail fields copied from the v3 API asset and turns them into
 * label/value pairs for display. The constructor stores the caller's number format and imperial
 * flag and marks whether the device is an edge type. The Inputs and NavigationInputs getters read
 * that state to pick units and formats and to decide which rows to include. Both lists are rebuilt
 * on every read, so time-based rows such as "Last Connected" reflect the moment of access.
 * Conversion to feet goes through UnitConverters, and elapsed time through TimeSpanHumanizer.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Essentials;
using DrataNix.Mobile.Core.Utils;

namespace DrataNix.Mobile.Core.Model
{
    public class AssetDetailed : Asset
    {
        /// <summary>
        /// Set once in the constructor; picks mph, miles and feet instead of km/h, km and metres in
        /// the generated rows.
        /// </summary>
        private readonly bool _useImperial;
        /// <summary>
        /// Used to format odometer and run-hour numbers, so group separators follow the user's
        /// settings.
        /// </summary>
        private readonly NumberFormatInfo _nfi;
        /// <summary>
        /// Stays false when the constructor gets a null source; when true, the speed and odometer
        /// rows are left out.
        /// </summary>
        private readonly bool _isEdgeDevice;
        public bool HasMovementAlert { get; set; }
        public bool SupportsRecoveryMode { get; set; }
        public bool SupportsImmobilisation { get; set; }
        public int OdometerLocalized { get; set; }
        public int RunSeconds { get; set; }
        public string DriverMobileNumber { get; set; }
        public short? Altitude { get; set; }
        public ushort? PositionAccuracy { get; set; }
        public string ICCID { get; set; }
        public string Description { get; set; }
        /// <summary>
        /// The analog and digital pairs are added to Inputs unchanged, after the recovery and
        /// immobiliser rows; a null list is skipped.
        /// </summary>
        public List<KeyValuePair<string, string>> AnalogInputs { get; set; }
        public List<KeyValuePair<string, string>> DigitalInputs { get; set; }

        /// <summary>
        /// Builds the rows in a fixed order. It starts with serial, battery, last connected, and
        /// the optional recovery and immobiliser rows. Then come the analog and digital inputs, and
        /// speed and odometer for non-edge devices. It ends with run hours, GPS, and the optional
        /// accuracy, altitude and driver rows.
        /// </summary>
        public List<KeyValuePair<string, string>> Inputs
        {
            get
            {
                var unitSpeed = _useImperial ? "mph" : "km/h";
                var unitDistance = _useImperial ? "miles" : "km";
                var unitAnalogEntry = _useImperial ? "ft" : "m";
                var unitAltitude = _useImperial ? "ft" : "m";
                var inputs = new List<KeyValuePair<string, string>>();
                // A zero status shows "Not Available". Any other value is cast to the API's
                // BatteryLevelStatus enum and printed by name, or as its number if no member
                // matches.
                var strBatteryLevelStatus = BatteryLevelStatus == 0 ? "Not Available" : $"{(Api.Model.Enums.BatteryLevelStatus)BatteryLevelStatus}";
                // The serial row is left out when the serial is null or empty.
                if (!string.IsNullOrEmpty(DeviceSerial))
                {
                    inputs.Add(new KeyValuePair<string, string>("Device Serial", DeviceSerial));
                }
                inputs.Add(new KeyValuePair<string, string>("Battery Level Status", strBatteryLevelStatus));
                // Elapsed time is measured against the current UTC clock when the property is
                // read.
                inputs.Add(new KeyValuePair<string, string>("Last Connected", !LastConnectedUtc.HasValue ? "never" : TimeSpanHumanizer.HumanizeTimespan(DateTime.UtcNow - LastConnectedUtc.Value) + " ago"));
                if (SupportsRecoveryMode)
                {
                    inputs.Add(new KeyValuePair<string, string>("Recovery Mode", InOrEnteringRecoveryMode ? "On" : "Off"));
                }
                if (SupportsImmobilisation)
                {
                    inputs.Add(new KeyValuePair<string, string>("Immobilised", ImmobilisedOrAboutToBeImmobilised ? "Yes" : "No"));
                }
                if (AnalogInputs != null)
                {
                    inputs.AddRange(AnalogInputs);
                }
                if (DigitalInputs != null)
                {
                    inputs.AddRange(DigitalInputs);
                }
                if (!_isEdgeDevice)
                {
                    inputs.Add(new KeyValuePair<string, string>("Speed", $"{SpeedLocalized} {unitSpeed}"));
                    // "#,0" rounds to whole units with grouping, so 12345 with a comma group
                    // separator shows "12,345 km".
                    inputs.Add(new KeyValuePair<string, string>("Odometer", OdometerLocalized.ToString("#,0", _nfi) + $" {unitDistance}"));
                }
                // Seconds are divided by 3600 as a double and rounded by the format, so 4320
                // seconds gives 1.2, shown as "1 h"; zero shows a dash.
                inputs.Add(new KeyValuePair<string, string>("Run Hours", RunSeconds == 0 ? "-" : (RunSeconds / 3600d).ToString("#,0", _nfi) + " h"));
                // Coordinates use the invariant culture with seven decimals whatever the user's
                // separators are, which keeps the comma between them unambiguous.
                inputs.Add(new KeyValuePair<string, string>("Last GPS Location", string.Format(CultureInfo.InvariantCulture, "{0:0.0000000}", LastLatitude) + ", " + string.Format(CultureInfo.InvariantCulture, "{0:0.0000000}", LastLongitude)));

                if (PositionAccuracy.HasValue)
                {
                    // In imperial mode the metres value is converted and then truncated to whole
                    // feet by the int cast; metric mode prints the stored value unchanged.
                    var positionAccuracy = _useImperial
                        ? ((int)UnitConverters.MetersToInternationalFeet(PositionAccuracy.Value)).ToString()
                        : $"{PositionAccuracy}";
                    inputs.Add(new KeyValuePair<string, string>("Position Accuracy", $"{positionAccuracy} {unitAnalogEntry}"));
                }

                if (Altitude.HasValue)
                {
                    // Altitude uses the same conversion and truncation; as a signed short it can
                    // be negative.
                    var asnc = _useImperial
                        ? ((int)UnitConverters.MetersToInternationalFeet(Altitude.Value)).ToString()
                        : $"{Altitude}";
                    inputs.Add(new KeyValuePair<string, string>("Altitude", $"{asnc} {unitAltitude}"));
                }

                if (AllocatedDriverId.HasValue)
                {
                    // Only a label is added, with an empty value. It reads "Driver" during a trip
                    // and "Last Driver" otherwise, and a null InTrip counts as not in a trip.
                    inputs.Add(new KeyValuePair<string, string>(InTrip.GetValueOrDefault() ? "Driver" : "Last Driver", ""));
                }
                return inputs;
            }
        }

        /// <summary>
        /// A shorter list for navigation: last connected, speed for non-edge devices, and trip
        /// status.
        /// </summary>
        public List<KeyValuePair<string, string>> NavigationInputs
        {
            get
            {
                var unitSpeed = _useImperial ? "mph" : "km/h";
                var inputs = new List<KeyValuePair<string, string>>();

                inputs.Add(new KeyValuePair<string, string>("Last Connected", !LastConnectedUtc.HasValue ? "never" : TimeSpanHumanizer.HumanizeTimespan(DateTime.UtcNow - LastConnectedUtc.Value) + " ago"));
                if (!_isEdgeDevice)
                {
                    inputs.Add(new KeyValuePair<string, string>("Speed", $"{SpeedLocalized} {unitSpeed}"));
                }
                inputs.Add(new KeyValuePair<string, string>("Trip Status", InTrip.GetValueOrDefault() ? ("In Trip") : ("Out Of Trip")));
                return inputs;
            }
        }

        /// <summary>
        /// base(assetDetailed) runs first. The format and unit settings are stored even when the
        /// source is null, in which case every detail field keeps its default.
        /// </summary>
        public AssetDetailed(DrataNix.Api.Model.v3.AssetDetailed assetDetailed, NumberFormatInfo nfi, bool useImperial) : base(assetDetailed)
        {
            _useImperial = useImperial;
            _nfi = nfi;

            if (assetDetailed == null)
                return;

            // The edge check runs once, before the fields are copied, and is not redone if
            // DeviceTypeId changes later.
            _isEdgeDevice = IsEdgeDevice(assetDetailed.DeviceTypeId);

            LastLatitude = assetDetailed.LastLatitude;
            LastLongitude = assetDetailed.LastLongitude;
            AnalogInputs = assetDetailed.AnalogInputs;
            DigitalInputs = assetDetailed.DigitalInputs;
            HasMovementAlert = assetDetailed.HasMovementAlert;
            InOrEnteringRecoveryMode = assetDetailed.InOrEnteringRecoveryMode;
            SupportsRecoveryMode = assetDetailed.SupportsRecoveryMode;
            ImmobilisedOrAboutToBeImmobilised = assetDetailed.ImmobilisedOrAboutToBeImmobilised;
            SupportsImmobilisation = assetDetailed.SupportsImmobilisation;
            OdometerLocalized = assetDetailed.OdometerLocalized;
            RunSeconds = assetDetailed.RunSeconds;
            LastConnectedUtc = assetDetailed.LastConnectedUtc;
            AllocatedDriverId = assetDetailed.AllocatedDriverId;
            DriverMobileNumber = assetDetailed.DriverMobileNumber;
            DeviceTypeId = assetDetailed.DeviceTypeId;
            Altitude = assetDetailed.Altitude;
            DeviceSerial = assetDetailed.DeviceSerial;
            PositionAccuracy = assetDetailed.PositionAccuracy;
            ICCID = assetDetailed.ICCID;
            AssetTypeId = assetDetailed.AssetTypeId;
            DepartmentId = assetDetailed.DepartmentId;
            Description = assetDetailed.Description;
            Code = assetDetailed.Code;
        }

        /// <summary>
        /// Collects every DeviceTypes member whose name contains "Edge" and reports whether the
        /// given id equals one of their values. The enum is scanned on every call, and an id with
        /// no matching Edge member gives false.
        /// </summary>
        private bool IsEdgeDevice(int deviceTypeId)
        {
            var edgeDataSet = ((Api.Model.Enums.DeviceTypes[])Enum.GetValues(typeof(Api.Model.Enums.DeviceTypes)))
                .Cast<Api.Model.Enums.DeviceTypes>()
                .ToDictionary(dt => dt.ToString(), dt => (int)dt)
                .Where(kv => kv.Key.Contains("Edge"))
                .ToDictionary(kv => kv.Key, kv => kv.Value);
            return edgeDataSet.Any(kv => kv.Value == deviceTypeId);
        }
    }
}
