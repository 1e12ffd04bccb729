/*
 * One integer value of a channel at an optional local time.
 */
using Newtonsoft.Json;
using System;

namespace DrataNix.Api.Model
{
    public class AssetIOData
    {
        public DateTime? DateTimeLocal { get; set; }
        public int Value { get; set; }
    }
}
