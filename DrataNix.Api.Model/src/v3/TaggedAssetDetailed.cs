using System.Collections.Generic;

namespace DrataNix.Api.Model.v3
{
    /// <summary>
    /// Contains latest position details, digital and analog properties and sensor values
    /// </summary>
    public class TaggedAssetDetailed : DrataNix.Api.Model.v2.TaggedAssetDetailed
    {
        /// <summary>
        /// Any analog values which can be keyed to a name via organisation configuration (key is name, Value is value/formatted-string)
        /// </summary>
        public List<KeyValuePair<string, string>> NamedAnalogs { get; set; }

        /// <summary>
        /// Any digital values which can be keyed to a name via organisation configuration (key is name, Value is value, set or not-set)
        /// </summary>
        public List<KeyValuePair<string, string>> NamedDigitals { get; set; }

        /// <summary>
        /// Both lists start empty, so assets without named values return empty lists. KeyValuePair
        /// lists allow duplicate names, which a dictionary would not.
        /// </summary>
        public TaggedAssetDetailed()
        {
            NamedAnalogs = new List<KeyValuePair<string, string>>();
            NamedDigitals = new List<KeyValuePair<string, string>>();
        }
    }
}
