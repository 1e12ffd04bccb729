/*
 * Exception with a fixed message for a failure to load assets.
 */
using System;

namespace DrataNix.Mobile.Core.Infrastructure
{
    public class UnableToLoadAssetException : Exception
    {
        public UnableToLoadAssetException() : base("Unable to load assets.") { }
    }
}
