using System.Collections.Generic;
using Android.App;
using Android.Content.PM;
using System.Linq;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    // The FavouritesFragment extends assets and adds in a request to load user's favourite assets
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class FavouritesFragment : BaseAssetsFragment
    {
        private bool _wasInBackground;

        public FavouritesFragment(BaseActivity parentContext) : base(parentContext){}
        public FavouritesFragment() { }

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

        protected override void RefreshAsset_onRefreshed(List<Asset> assets)
        {
            // we want to check for favourites
            SharedUi.LoadFavourites(this, LoadFavourites_onError, favourites =>
            {
                LoadFavourites_onSuccess(favourites, assets);
            });
        }

        private void LoadFavourites_onError(System.Exception ex)
        {
            HandleUnauthorizedException(ex);
        }
        
        private void LoadFavourites_onSuccess(List<Favourite> favourites, List<Asset> assets)
        {
            // Override the children count to fit the context of the current screen
            // Here it is used to show the number of assets loaded
            ((LandingPageActivity) ParentContext).ToolbarCount = assets.Count;

            // Set the favourite asset sto be the assets that include an ID that has been favourited
            assets = assets.Where(x => favourites.FindIndex(y => y.AssetId == x.Id) > -1).ToList();

            base.RefreshAsset_onRefreshed(assets.ToList());
        }
    }
}
