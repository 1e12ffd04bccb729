/*
 * Declares the trip calls. It can list trips for an asset or a driver between two UTC times. It
 * can load a trip's or an asset's history points as arrays of doubles, capped by a maximum count
 * and resuming from a last data point or data ID. It can set a trip's project, type, comment or
 * business designation, each returning a success flag.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.v3;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface ITripService
    {
        List<Trip> LoadForAsset(int organisationId, int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
        List<Trip> LoadForDriver(int driverId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
        double[][] LoadPoints(int tripId, int maxNumberOfPoints, long lastDataPoint, string token, string apiUrl);
        double[][] LoadAssetHistoryPoints(int assetId, DateTime startDateTimeUtc, DateTime endDateTimeUtc, int maxNumberOfPoints, long lastDataId, string token, string apiUrl);
        bool AssignProject(int tripId, int projectId, string token, string apiUrl);
        bool AssignType(int tripId, int tripTypeId, string token, string apiUrl);
        bool AssignComment(int tripId, string comment, string token, string apiUrl);
        bool AssignDesignation(int tripId, bool isBusiness, string token, string apiUrl);
    }
}
