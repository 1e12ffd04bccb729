/*
 * Plain holder pairing a set of API details with their UTC load time.
 */
using System;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Model
{
    public class ApiDetailList
    {
        public DateTime LastLoadUtc { get; set; }
        public ApiDetail[] ApiDetails { get; set; }
    }
}
