/*
 * Declares two geofence loaders for an organisation. One takes only the organisation. The other
 * also takes geofence IDs to exclude, integer minimum and maximum latitude and longitude, and a
 * topX count.
 */
using System.Collections.Generic;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IGeoFenceService
    {
        List<GeoFence> LoadGeoFences(int organisationId, string token, string apiUrl);
        List<GeoFence> LoadGeoFencesInBounds(int organisationId, List<int> excludeGeoFenceIDs, int minLat, int minLong, int maxLat, int maxLong, int topX, string token, string apiUrl);
    }
}
