/*
 * Narrows the refreshed asset list to the user's favourites before the base fragment displays it.
 * When the base delivers assets, the favourites are loaded through SharedUi. On success, the
 * toolbar shows the count of all enabled assets, taken before the favourites filter, and the
 * assets are matched by Id against each favourite's AssetId. A load failure goes to
 * HandleUnauthorizedException, and the base is not given a list for that refresh.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Core.Model;
using Exception = System.Exception;
using Asset = DrataNix.Mobile.Core.Model.Asset;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    [Activity(
        ScreenOrientation = ScreenOrientation.Portrait,
        Theme = "@style/TelematicsTheme"
    )]
    public class FavouritesFragment : BaseAssetsFragment
    {
        /// <summary>
        /// Set on pause so the next resume forces an asset reload; cleared once that reload is
        /// requested.
        /// </summary>
        private bool   _wasInBackground = false;

        #region Constructors and Destructors

        public FavouritesFragment(BaseActivity parentContext) : base(parentContext)
        {
        }

        public FavouritesFragment()
        {
        }

        #endregion
        
        public override void OnResume()
        {
            base.OnResume();
            if (!_wasInBackground) return;
            RefreshAssets(true);
            _wasInBackground = false;
        }

        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }
        #region Protected Methods

        protected override void RefreshAsset_onRefreshed(List<Asset> assets)
        {
            // The lambda captures the unfiltered asset list so the success callback can filter it
            // once favourites arrive.
            SharedUi.LoadFavourites(this, LoadFavourites_onError, favourites => LoadFavourites_onSuccess(favourites, assets));
        }
        #endregion

        #region Private Methods

        private void LoadFavourites_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void LoadFavourites_onSuccess(List<Favourite> favourites, List<Asset> assets)
        {
            {
                ((Activities.LandingPageActivity)ParentContext).ToolbarCount = assets.Count(a => a.IsEnabled);
            }
            // Example: favourites with AssetId 3 and 7 and assets with Id 1, 3 and 5 leave only
            // asset 3; a repeated favourite does not repeat the asset.
            assets = assets.Where(x => favourites.FindIndex(y => y.AssetId == x.Id) > -1).ToList();

            base.RefreshAsset_onRefreshed(assets.ToList());
        }

        #endregion
    }
}
