/*
 * Declares trip access: listing trips for an asset or a driver between a start and end date, and
 * loading route points. It assigns a project, type, comment or business designation to a trip, and
 * holds a target trip and a target asset.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface ITripProvider
    {
        List<Trip> LoadForAsset(int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false);
        List<Trip> LoadForDriver(int driverId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false);
        /// <summary>
        /// Points come back as an array of double arrays paired with a bool; the signature does not
        /// name what the bool flags.
        /// </summary>
        KeyValuePair<double[][], bool> LoadPoints(int tripId);
        KeyValuePair<double[][], bool> LoadAssetDailyCoveragePoints(int assetId, DateTime dateLocal, bool nightMode = false, bool forceRefresh = false);
        bool AssignProject(int tripId, int projectId);
        bool AssignType(int tripId, int tripTypeId);
        bool AssignComment(int tripId, string comment);
        bool AssignDesignation(int tripId, bool isBusiness);
        void SetTargetTrip(Trip trip);
        Trip GetTargetTrip();
        void SetTargetAsset(Asset asset);
        Asset GetTargetAsset();
    }
}
