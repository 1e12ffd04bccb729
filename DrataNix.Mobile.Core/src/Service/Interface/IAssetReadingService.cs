/*
 * Declares getting, capturing and deleting asset readings, each returning the resulting reading
 * list. A reading to delete is named by asset id and UTC time.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface IAssetReadingService
    {
        List<AssetReading> GetAllAssetReadings(int assetId, string token, string apiUrl);
        List<AssetReading> CaptureAssetReading(AssetReading assetReading, string token, string apiUrl);
        List<AssetReading> DeleteAssetReading(int assetId, DateTime timeUtc, string token, string apiUrl);
    }
}
