/*
 * Reloads a list of assets whenever the screen resumes after a pause. Each reload puts the full
 * asset count in the landing activity's toolbar, then, in trip mode, passes only in-trip assets to
 * the base class.
 */
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Plugin.CurrentActivity;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    [Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class AssetsFragment : BaseAssetsFragment
    {
        private readonly bool _inTrip;
        private bool _wasInBackground;
     
        public AssetsFragment(BaseActivity parentContext, bool inTrip) : base(parentContext)
        {
            _inTrip = inTrip;
        }

        /// <summary>
        /// With this constructor _inTrip stays false, so no trip filtering happens.
        /// </summary>
        public AssetsFragment() :base()
        {
        }

        public override void OnResume()
        {
            base.OnResume();
            // A first resume without an earlier OnPause does not force a reload.
            if (!_wasInBackground)
            {
                return;
            }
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
            if (ParentContext == null)
            {
                ParentContext = (BaseActivity) CrossCurrentActivity.Current.Activity;
            }

            ((LandingPageActivity)ParentContext).ToolbarCount = assets.Count;

            // The toolbar already got the unfiltered count: with 5 assets, 2 in trip, it shows 5
            // while 2 are passed on.
            if (_inTrip)
            {
                assets = assets.Where(x => x.InTrip == true).ToList();
            }

            base.RefreshAsset_onRefreshed(assets);
        }
    }
}
