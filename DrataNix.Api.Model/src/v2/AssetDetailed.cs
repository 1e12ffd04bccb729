/*
 * Extends Asset with analog and digital input lists, an odometer reading, ignition wording and
 * flags for movement alerts, recovery mode and immobilisation.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model.v2
{
    public class AssetDetailed : Asset
    {
        /// <summary>
        /// These members hide Asset's same-named properties and keep separate storage. Code holding
        /// the object as Asset therefore reads and writes different values than code holding it as
        /// AssetDetailed.
        /// </summary>
        public new String Code { get; set; }
        public new String DeviceSerial { get; set; }
        public new int DeviceTypeId { get; set; }

        public new decimal? LastLatitude { get; set; }
        public new decimal? LastLongitude { get; set; }

        public List<KeyValuePair<String, String>> AnalogInputs { get; set; }
        public List<KeyValuePair<String, String>> DigitalInputs { get; set; }

        public bool HasMovementAlert { get; set; }

        public bool InOrEnteringRecoveryMode { get; set; }
        public bool SupportsRecoveryMode { get; set; }

        public int OdometerLocalized { get; set; }

        public String IgnitionOnVerb { get; set; }
        public String IgnitionOffVerb { get; set; }

        public bool ImmobilisedOrAboutToBeImmobilised { get; set; }
        public bool SupportsImmobilisation { get; set; }

        public AssetDetailed()
        {
            // Both lists start empty, so they are not null unless replaced.
            AnalogInputs = new List<KeyValuePair<string, string>>();
            DigitalInputs = new List<KeyValuePair<string, string>>();
        }
    }
}
