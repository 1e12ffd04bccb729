/*
 * Request and response for sharing several assets' locations. The request gives a UTC start, a
 * duration in minutes, a name, a message and asset ids, and the response returns the share URL.
 */
using System;
using System.Collections.Generic;

namespace DrataNix.Api.Model
{
    public class SharedMultiAssetLocationRequest
    {
        public DateTime StartDateTimeUtc { get; set; }
        /// <summary>
        /// The short type caps the duration at 32767 minutes.
        /// </summary>
        public short SharedForMinutes { get; set; }
        public string ShareName { get; set; }
        public string Message { get; set; }
        public List<int> AssetIds { get; set; }
    }

    public class SharedMultiAssetLocationResponse
    {
        public string MultiAssetLocationShareUrl { get; set; }
    }

}
