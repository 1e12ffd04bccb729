/*
 * Declares the asset service contract. Reads return models from the v2 namespace (asset list) and
 * the v3 namespace (detailed asset), and AssetDetailsPost returns the updated detailed asset.
 * Commands return void, so they can report failure only by throwing. Digital, analog and speed
 * reads take a UTC start and end.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IAssetService
    {
        IEnumerable<DrataNix.Api.Model.v2.Asset> AssetsGet(int organisationId, bool tripBasedOnly, string token, string apiUrl);
        DrataNix.Api.Model.v3.AssetDetailed AssetGet(int assetId, string token, string apiUrl);
        DrataNix.Api.Model.v3.AssetDetailed AssetDetailsPost(int assetId, AssetDetails assetDetails, string token, string apiUrl);
        void MovementAlertPost(int assetId, string token, string apiUrl);
        void MovementAlertDelete(int assetId, string token, string apiUrl);
        /// <summary>
        /// ExpirySeconds is optional through its nullable type, not a default value, so callers
        /// pass null explicitly.
        /// </summary>
        void RecoveryModePost(int assetId, uint? expirySeconds, string token, string apiUrl);
        void RecoveryModeDelete(int assetId, string token, string apiUrl);
        void ImmobiliserPost(int assetId, string token, string apiUrl);
        void ImmobiliserDelete(int assetId, string token, string apiUrl);
        void ScheduledImmobilisationPost(int assetId, uint secondsToStart, bool setActive, string token, string apiUrl);
        void TimedImmobilisationPost(int assetId, uint secondsToEnd, bool setActive, string token, string apiUrl);
        void EnablePost(int assetId, bool enable, string token, string apiUrl);
        List<AssetIOBaseMap> AssetIOMapGet(int assetId, string token, string apiUrl);
        List<AssetIOData> AssetDigitalDataGet(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
        /// <summary>
        /// The analog read adds a byte input number, which caps it at 255.
        /// </summary>
        List<AssetIOData> AssetAnalogDataGet(int assetId, byte ioId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
        IEnumerable<AssetSpeedData> AssetSpeedDataGet(int assetId, DateTime startDateUtc, DateTime endDateUtc, string token, string apiUrl);
    }
}
