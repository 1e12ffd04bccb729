/*
 * Contract for loading assets online or from offline storage and for acting on an asset. The
 * actions cover movement alerts, recovery mode with an optional expiry, and immobiliser control
 * with scheduled or timed options. It also covers enabling assets and updating details. Several of
 * these actions take no asset id, so they act on an asset the implementation already holds.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IAssetProvider
    {
        List<Asset> LoadAll(bool forceRefresh = false);
        AssetDetailed LoadDetailed(int assetId, bool forceRefresh = false);
        void SetMovementAlert();
        void RemoveMovementAlert();
        void EnterRecoveryMode(uint? expiryTimeSeconds);
        void LeaveRecoveryMode();
        Asset LoadOffline(int assetId);
        List<Asset> LoadOfflineAll();
        List<Asset> LoadOfflineByType(int assetTypeId);
        void ActivateImmobiliser();
        void DeactivateImmobiliser();
        void SetScheduledImmobilisation(bool setActive, uint? secondsToScheduledStart);
        void SetTimedImmobilisation(bool setActive, uint? secondsToImmobiliseEnd);
        void EnableAsset(int assetId, bool enable);
        AssetDetailed UpdateAssetDetails(int assetId, DrataNix.Api.Model.AssetDetails assetDetails);
    }
}
