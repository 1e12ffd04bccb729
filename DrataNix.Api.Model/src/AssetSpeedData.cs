/*
 * One integer speed value at an optional local time.
 */
using System;

namespace DrataNix.Api.Model
{
    public class AssetSpeedData
    {
        public DateTime? DateTimeLocal { get; set; }
        public int Value { get; set; }
    }
}
