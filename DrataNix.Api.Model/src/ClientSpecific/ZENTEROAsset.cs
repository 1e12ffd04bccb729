/*
 * Holds one asset's latest position, speed, heading, trip flag, device serial and named digital
 * input values for JSON output. The two identifying integers stay out of that JSON.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model.ClientSpecific
{
    public class ZENTEROAsset
    {
        /// <summary>
        /// Id and OrganisationId carry JsonIgnore, so code can still read them but serialized
        /// output leaves them out.
        /// </summary>
        [JsonIgnore]
        public int Id { get; set; }

        [JsonIgnore]
        public int OrganisationId { get; set; }

        public String Name { get; set; }
        public Int16 SpeedKmH { get; set; }
        public bool InTrip { get; set; }
        public DateTime? LastConnectedUtc { get; set; }
        public decimal? LastLatitude { get; set; }
        public decimal? LastLongitude { get; set; }
        public Int16 Heading { get; set; }
        public String DeviceSerial { get; set; }
        public List<KeyValuePair<String, String>> DigitalInputs { get; set; }

        public ZENTEROAsset()
        {
            // The list starts empty, so inputs can be added without a null check.
            DigitalInputs = new List<KeyValuePair<string, string>>();
        }
    }
}
