/*
 * Persists dispatch requests locally, one row per user, asset, organisation and destination
 * request. Save checks that the request belongs to the user, asset and organisation it was called
 * with, then replaces the whole stored row or inserts a new one. Load, LoadAll and Delete filter
 * on the same fields.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class DispatchRequestClient : BaseClient<DispatchRequest>, IDispatchRequestClient {
        public DispatchRequestClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(int userId, int assetId, int organisationId, DispatchRequest dispatchRequest) {
            lock (this) {
                var existingDispatchRequest = Load(
                    d => d.UserId == dispatchRequest.UserId &&
                             d.AssetId == dispatchRequest.AssetId &&
                             d.OrganisationId == dispatchRequest.OrganisationId &&
                             d.DestinationRequestId == dispatchRequest.DestinationRequestId);

                // A mismatch ends the call silently with nothing written. For example, userId 5
                // with a request whose UserId is 7 is ignored.
                if (userId != dispatchRequest.UserId || assetId != dispatchRequest.AssetId || organisationId != dispatchRequest.OrganisationId) {
                    return;
                }

                if (existingDispatchRequest != null) {
                    // Giving the incoming request the stored row's Id makes BaseClient update that
                    // row with every field of the request, unlike the other clients, which copy
                    // selected fields.
                    dispatchRequest.Id = existingDispatchRequest.Id;
                    existingDispatchRequest = dispatchRequest;
                    Save(existingDispatchRequest);
                }
                else {
                    // UserId needs no stamping here, since the check above already forced it to
                    // equal userId.
                    Save(dispatchRequest);
                }
            }
        }

        public DispatchRequest Load(
            int userId, int assetId, int organisationId, int destinationRequestId) {
            return Load(
                d => d.UserId == userId &&
                    d.AssetId == assetId &&
                    d.OrganisationId == organisationId &&
                    d.DestinationRequestId == destinationRequestId);
        }

        public List<DispatchRequest> LoadAll(int userId, int assetId, int organisationId) {
            return LoadAll(d => d.UserId == userId &&
                       d.AssetId == assetId &&
                       d.OrganisationId == organisationId);
        }

        public void Delete(
            int userId, int assetId, int organisationId, int destinationRequestId) {
            var deleteRequest = Load(userId, assetId, organisationId, destinationRequestId);

            if (deleteRequest == null) {
                return;
            }

            Delete(deleteRequest.Id);
        }
    }
}
