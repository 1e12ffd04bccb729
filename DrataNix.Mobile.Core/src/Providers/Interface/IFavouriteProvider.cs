/*
 * Declares favourites keyed by asset id: load one or all, and save or delete one, reporting
 * success as a bool.
 */
using System.Collections.Generic;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IFavouriteProvider
    {
        Favourite Load(int assetId);
        List<Favourite> LoadAll();
        bool Save(int assetId);
        bool Delete(int assetId);
    }
}
