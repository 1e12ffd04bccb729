/*
 * Stores assets per user in a local SQLite table through BaseClient. Save updates the row matching
 * user and AssetId or inserts a new one. The loads filter by user plus asset or type, and
 * DeleteAll removes matching rows one at a time by Id.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class AssetClient : BaseClient<Asset>, IAssetClient {
        public AssetClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(int userId, Asset value) {
            // Holding the lock across lookup and write keeps two saves on this instance from both
            // inserting. The monitor is re-entrant, so BaseClient can lock again inside.
            lock (this) {
                var asset = Load(a => a.UserId == userId && a.AssetId == value.AssetId);

                if (asset != null) {
                    asset.AssetId = value.AssetId;
                    asset.AssetTypeId = value.AssetTypeId;
                    asset.Name = value.Name;
                    Save(asset);
                }
                else {
                    // The caller's own object is stamped with the user and inserted as is.
                    value.UserId = userId;
                    Save(value);
                }
            }
        }

        public Asset Load(int userId, int assetId) {
            return Load(a => a.UserId == userId && a.AssetId == assetId);
        }

        public List<Asset> LoadAll(int userId) {
            return LoadAll(a => a.UserId == userId);
        }

        public List<Asset> LoadByType(int userId, int assetTypeId) {
            return LoadAll(a => a.UserId == userId && a.AssetTypeId == assetTypeId);
        }

        public void DeleteAll(int userId) {
            var assets = LoadAll(userId);

            if (assets == null) {
                return;
            }

            foreach (var asset in assets) {
                Delete(asset.Id);
            }
        }
    }
}
