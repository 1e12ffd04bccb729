using System;
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// Portrait-only screen that lists the trips of the asset chosen through TripProvider.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class AssetTripsActivity : BaseActivity
    {
        private Toolbar _toolbar;
        private TextView _txtToolbarTitle;
        private TextView _txtToolbarCount;
        private Asset _asset;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.activity_asset_trips);
            
            // SetupUi reads _asset.Name, so the asset must be loaded before SetupUi runs; a
            // failure there is caught by SetupUi's error handling.
            _asset = TripProvider.GetTargetAsset();
            
            _toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _txtToolbarCount = FindViewById<TextView>(Resource.Id.txtToolbarCount);
            
            SetupUi();
        }

        public string ToolbarTitle
        {
            // A null title is shown as an empty string.
            set => _txtToolbarTitle.Text = value ?? "";
        }

        public int? ToolbarCount
        {
            // For example, 5 is shown as "(5)", and null clears the count.
            set => _txtToolbarCount.Text = value == null ? string.Empty : $"({value})";
        }

        /// <summary>
        /// Only the Up (Home) button is handled here; every other item goes to the base class.
        /// </summary>
        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Android.Resource.Id.Home)
            {
                return base.OnOptionsItemSelected(item);
            }

            OnBackPressed();
            Finish();
            return true;
        }
        
        private void SetupUi()
        {
            try
            {
                SetSupportActionBar(_toolbar);
                // The built-in title is hidden because the custom _txtToolbarTitle view shows it
                // instead.
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(Resource.Drawable.ic_navigate_back_white);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                _txtToolbarTitle.Text = "Asset Trips - " + _asset.Name;
                // Tapping the title also navigates back, the same as the Up arrow.
                _txtToolbarTitle.Click += (sender, args) => { OnBackPressed(); };

                LoadFragment();
            }
            catch (Exception ex)
            {
                // Any exception during setup shows an error dialog and passes a callback that logs
                // the exception and signs the user out.
                PlatformUi.ShowInformation(this,
                    "Please try again",
                    "Error While Loading",
                    () => { LogExceptionAndSignOut(ex); });
            }
        }
        
        private void LoadFragment()
        {
            // The fragment gets this activity and the asset, and Replace swaps out whatever
            // content_frame currently holds.
            var fragment = new AssetTripsFragment(this, _asset);
            SupportFragmentManager.BeginTransaction()
                .Replace(Resource.Id.content_frame, fragment)
                .Commit();
        }
    }
}
