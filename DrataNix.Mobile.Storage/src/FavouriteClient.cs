/*
 * Records which assets a user marked as favourites, one local SQLite row per user and asset, with
 * the organisation kept for listing. Save upserts, Delete removes by user and asset, and LoadAll
 * lists a user's favourites in one organisation.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Storage.Infrastructure;
using DrataNix.Mobile.Storage.Interface;

namespace DrataNix.Mobile.Storage {
    public class FavouriteClient : BaseClient<Favourite>, IFavouriteClient {
        public FavouriteClient(SQLite.SQLiteConnection platformDb) : base(platformDb) {}

        public void Save(Favourite value) {
            lock (this) {
                // Fields are copied onto the stored or new row; value itself is never saved.
                var favourite = Load(x => x.UserId == value.UserId && x.AssetId == value.AssetId) ?? new Favourite();

                favourite.UserId = value.UserId;
                favourite.AssetId = value.AssetId;
                favourite.OrganisationId = value.OrganisationId;
                // The base. prefix is required because a plain Save(favourite) would bind to this
                // class's Save(Favourite) and recurse.
                base.Save(favourite);
            }
        }

        public Favourite Load(int userId, int assetId) {
            return Load(x => x.UserId == userId && x.AssetId == assetId);
        }

        public void Delete(int userId, int assetId) {
            var asset = Load(x => x.UserId == userId && x.AssetId == assetId);

            if (asset == null) {
                return;
            }

            Delete(asset.Id);
        }

        public List<Favourite> LoadAll(int userId, int organisationId) {
            return LoadAll(x => x.UserId == userId && x.OrganisationId == organisationId);
        }
    }
}
