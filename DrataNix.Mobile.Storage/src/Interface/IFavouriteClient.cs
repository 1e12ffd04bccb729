/*
 * Contract for user favourites: save, fetch and delete by user and asset, and list by
 * organisation.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Storage.Interface {
    public interface IFavouriteClient {
        void Save(Favourite value);
        Favourite Load(int userId, int assetId);
        List<Favourite> LoadAll(int userId, int organisationId);
        void Delete(int userId, int assetId);
    }
}
