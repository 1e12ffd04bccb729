using System.Collections.Generic;
using DrataNix.Api.Model;
using DrataNix.Mobile.Core.Model;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    /// <summary>
    /// AssetDetailed here means DrataNix.Mobile.Core.Model.AssetDetailed, per the alias above.
    /// Capture and delete return a list of readings, not a status.
    /// </summary>
    public interface IAssetReadingProvider
    {
        /// <summary>
        /// Loads all Asset Readings based on assetId
        /// </summary>
        /// <param name="assetId">id of selected asset</param>
        /// <param name="forceRefresh">forceRefresh</param>
        /// <returns>list of Asset Readings</returns>
        List<AssetReading> LoadAllAssetReadings(int assetId, bool forceRefresh = false);
        
        /// <summary>
        /// Captures a new Asset Reading
        /// </summary>
        /// <param name="assetReading">object to capture</param>
        List<AssetReading> CaptureAssetReading(AssetReading assetReading);
        
        /// <summary>
        /// Deletes an Asset Reading
        /// </summary>
        /// <param name="assetReading">object to delete</param>
        List<AssetReading> DeleteAssetReading(AssetReading assetReading);

        /// <summary>
        /// Sets the selected assetDetailed to the AssetForAssetReadings object
        /// </summary>
        /// <param name="assetDetailed">asset to capture</param>
        void SetAssetForAssetReadings(AssetDetailed assetDetailed);

        /// <summary>
        /// Gets the asset to capture readings against
        /// </summary>
        /// <returns>assetDetailed object</returns>
        AssetDetailed GetAssetForAssetReadings();
    }
}
