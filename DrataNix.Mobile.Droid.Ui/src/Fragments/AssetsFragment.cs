/*
 * Filters the asset list the base fragment delivers after each refresh, then hands the narrowed
 * list back to the base for display. It first publishes the count of all enabled assets to the
 * landing page toolbar, so the count ignores both filters. It may then keep only assets on a trip,
 * and finally keeps either enabled or disabled assets depending on the constructor flag. After the
 * app returns from the background, the asset refresh is forced.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content.PM;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Core.Model;
using Plugin.CurrentActivity;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    [Activity(
        ScreenOrientation = ScreenOrientation.Portrait,
        Theme = "@style/TelematicsTheme"
    )]
    public class AssetsFragment : BaseAssetsFragment
    {
        private readonly bool _inTripFilter;
        private readonly bool _disabledFilter;
        /// <summary>
        /// Set in OnPause and cleared after the forced refresh, so the first resume after creation
        /// does not reload.
        /// </summary>
        private bool   _wasInBackground = false;

        #region Constructors and Destructors

        public AssetsFragment(BaseActivity parentContext, bool inTripFilter, bool disabledFilter) : base(parentContext)
        {
            _inTripFilter = inTripFilter;
            _disabledFilter = disabledFilter;
        }

        public AssetsFragment()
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
            // Covers instances made by the parameterless constructor, which leaves ParentContext
            // unset.
            if (ParentContext == null)
                 ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;

            {
                ((Activities.LandingPageActivity)ParentContext).ToolbarCount = assets.Count(a => a.IsEnabled);
            }

            if (_inTripFilter)
                assets = assets.Where(a => a.InTrip == true).ToList();

            // With _disabledFilter false only enabled assets remain; with true only disabled ones
            // remain.
            assets = assets.Where(a => a.IsEnabled == !_disabledFilter).ToList();

            base.RefreshAsset_onRefreshed(assets);
        }

        #endregion
    }
}
