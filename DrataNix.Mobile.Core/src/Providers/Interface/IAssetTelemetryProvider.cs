/*
 * Contract for reading an asset's input/output maps and the data for one map over a date range. It
 * also holds the asset chosen for telemetry, lists candidate assets and maps, and classifies a map
 * as digital or analog.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Utils;
using Asset = DrataNix.Mobile.Core.Model.Asset;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IAssetTelemetryProvider
    {
        List<AssetIOBaseMap> LoadAssetIOMap(int assetId);
        List<AssetIOData> LoadAssetIOData(int assetId, AssetIOBaseMap assetIOBaseMap, DateTime startDate, DateTime endDate);      
        void SetAssetForTelemetry(Asset asset);
        Asset GetAssetForTelemetry();
        List<Asset> GetAssetsForTelemetry(bool forceRefresh = false);
        List<AssetIOBaseMap> GetAssetIOMapsForTelemetry();
        bool IsAssetIOMapDigital(AssetIOBaseMap map);
        bool IsAssetIOMapAnalog(AssetIOBaseMap map);
    }
}
