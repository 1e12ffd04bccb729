/*
 * Declares a single parameterless member that returns a list of GeoFence objects.
 */
using System.Collections.Generic;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IGeoFenceProvider
    {
        List<GeoFence> LoadGeoFences();
    }
}
