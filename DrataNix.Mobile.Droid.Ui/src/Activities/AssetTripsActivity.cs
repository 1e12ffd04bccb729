/*
 * Shows the trips of one asset. OnCreate reads the asset chosen earlier from TripProvider, binds
 * the toolbar views and then calls SetupUi, which sets up the action bar and title and places an
 * AssetTripsFragment, built with this activity and the asset, into the frame layout. A second
 * toolbar button asks SharedUi for the asset's daily coverage points for the current time, and
 * once they load it navigates to AssetDailyCoverageActivity. The _asset field must be set before
 * SetupUi runs, because the title, the fragment and the coverage request all read it.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class AssetTripsActivity : BaseActivity
    {
        #region Private Ui

        private Toolbar _toolbar;
        private TextView _txtToolbarTitle, _txtToolbarCount;
        private ImageButton _btnToolbarRightItem1, _btnToolbarRightItem2;

        #endregion

        #region Private Variables

        private Asset _asset;

        #endregion

        #region Public Ui Properties

        /// <summary>
        /// Setter only; a null value becomes an empty title.
        /// </summary>
        public string ToolbarTitle { set => _txtToolbarTitle.Text = value ?? ""; }

        /// <summary>
        /// Wraps the count in parentheses, so 5 shows as "(5)", while null clears the text.
        /// </summary>
        public int? ToolbarCount { set => _txtToolbarCount.Text = !value.HasValue ? string.Empty : $"({value})"; }


        #endregion

        #region Protected Methods

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.AssetTrips);

            //Get the target asset selected by the user on the asset list page.
            _asset = TripProvider.GetTargetAsset();

            // These lookups search the layout set by SetContentView, so they must come after it
            // and before SetupUi, which uses these fields.
            _toolbar = FindViewById<Toolbar>(Resource.Id.asset_trips_toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txt_toolbar_title);
            _txtToolbarCount = FindViewById<TextView>(Resource.Id.txt_toolbar_count);
            _btnToolbarRightItem1 = FindViewById<ImageButton>(Resource.Id.btn_toolbar_right_item);
            _btnToolbarRightItem2 = FindViewById<ImageButton>(Resource.Id.btn_toolbar_right_item_2);

            SetupUi();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Runs on every resume, so the status icon follows connectivity changes made while
            // another screen was in front. Only NetworkAccess.Internet counts as online;
            // constrained or local access is passed as false.
            SharedUi.ConfigureDispatchStatusIcon(this, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, _btnToolbarRightItem1);
        }

        #endregion

        #region Event Methods

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // The up arrow calls OnBackPressed and then Finish, and returning true marks the
                // item as handled so the base handler does not process it again.
                OnBackPressed();
                Finish();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region Private Methods

        private void SetupUi()
        {
            // Any exception here, such as a null asset when the title is built, shows an error
            // dialog whose callback logs the exception and signs the user out.
            try
            {
                //Set up navigation bar for this activity
                SetSupportActionBar(_toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(DrataNix.Mobile.Droid.Ui.Helper.StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_action_navigation_arrow_back_24dp, Resource.Color.colorWhite));
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                _txtToolbarTitle.Text = "Asset Trips - " + _asset.Name;
                // Tapping the title acts like the back button.
                _txtToolbarTitle.Click += (sender, args) => OnBackPressed();

                // The second right-hand button is hidden in the layout unless shown here; its icon
                // is rotated 90 degrees and tinted white.
                _btnToolbarRightItem2.Visibility = ViewStates.Visible;
                _btnToolbarRightItem2.SetImageDrawable(DrataNix.Mobile.Droid.Ui.Helper.StyleHelper.RotatedDrawableFromResource(this, Resource.Drawable.ic_daily_coverage_bitmap, 90, Resource.Color.colorWhite));
                _btnToolbarRightItem2.Click += OnDailyCoverageClick;

                LoadFragment();
            }
            catch (Exception ex)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error While Loading", () => LogExceptionAndSignOut(ex));
            }
        }

        private void LoadFragment()
        {
            var frag = new AssetTripsFragment(this, _asset);
            // Replace drops whatever fragment is already in frame_layout before adding the new
            // one.
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.frame_layout, frag).Commit();
        }


        private void OnDailyCoverageClick(object? sender, EventArgs e)
        {
            // Passes the current connectivity flag, the asset id and DateTime.Now, plus the two
            // callbacks below; the remaining arguments are passed as literal values.
            SharedUi.LoadAssetDailyCoveragePoints(
                this,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                _asset.Id,
                DateTime.Now,
                false,
                LoadAssetDailyCoveragePoints_onError,
                LoadAssetDailyCoveragePoints_onLoaded,
                null,
                false,
                true
            );
        }

        private void LoadAssetDailyCoveragePoints_onError(Exception ex)
        {
            // On failure the loader is hidden and the exception is logged, and the user stays on
            // this screen.
            PlatformUi.HideLoader();
            PlatformUi.LogExceptionAndContinue(this, ex);
        }

        private void LoadAssetDailyCoveragePoints_onLoaded(System.Collections.Generic.KeyValuePair<double[][], bool> pointsAndTruncationState)
        {
            // Navigation happens only after the points have loaded.
            NavigateTo(typeof(AssetDailyCoverageActivity));
        }

        #endregion
    }
}
