/*
 * Contract for per-user asset storage: upsert an asset, fetch one by id, all, or by asset type,
 * and delete all.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IAssetClient {
        void Save(int userId, Asset value);
        Asset Load(int userId, int assetId);
        List<Asset> LoadAll(int userId);
        List<Asset> LoadByType(int userId, int assetTypeId);
        void DeleteAll(int userId);
    }
}
