/*
 * Contract for dispatch requests scoped by user, asset and organisation: save one for that scope,
 * fetch or delete one by destination request id, and list all in the scope.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IDispatchRequestClient {
        void Save(
            int userId, int assetId, int organisationId, DispatchRequest dispatchRequest);
        DispatchRequest Load(
            int userId, int assetId, int organisationId, int destinationRequestId);
        List<DispatchRequest> LoadAll(
            int userId, int assetId, int organisationId);
        void Delete(
            int userId, int assetId, int organisationId, int destinationRequestId);
    }
}
