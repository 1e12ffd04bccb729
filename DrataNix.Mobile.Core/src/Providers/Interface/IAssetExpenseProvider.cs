/*
 * Contract for loading an asset's expenses for a user over a UTC date range, and for capturing,
 * updating and deleting expenses with success flags. It also keeps a selected expense and a
 * selected asset between calls, each with set, get and clear methods.
 */
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IAssetExpenseProvider
    {
        List<AssetExpense> LoadForAsset(int assetId, int userId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh = false);
        bool CaptureExpense(AssetExpense assetExpense);
        bool UpdateExpense(AssetExpense assetExpense);
        bool DeleteExpense(AssetExpense assetExpense);

        void SetAssetExpense(AssetExpense assetExpense);
        AssetExpense GetAssetExpense();
        void ClearAssetExpense();

        void SetAssetExpenseAsset(Asset asset);
        Asset GetAssetExpenseAsset();
        void ClearAssetExpenseAsset();
    }
}
