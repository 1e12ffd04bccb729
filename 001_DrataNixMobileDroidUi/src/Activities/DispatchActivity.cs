/*
 * Hosts the dispatch screen for one target asset. OnCreate binds the toolbar views and reads the
 * asset from DispatchProvider, then SetupUi titles the toolbar and places a DispatchFragment built
 * with that asset. Both the toolbar Home item and the log-off button go through OnBackPressed,
 * which asks for confirmation instead of leaving at once. Confirming logs off dispatch and then
 * closes through the base back handling, even when log-off fails. Declining logs the asset on for
 * dispatch again and keeps the screen open.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using System;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Android.App.Activity(ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class DispatchActivity : BaseActivity
    {
        private AndroidX.AppCompat.Widget.Toolbar _toolbar;
        private TextView _txtToolbarTitle;
        private Button _btnToolbarLogOff;

        public DispatchFragment DispatchFragment;
        /// <summary>
        /// Setter only. It writes to a view bound in OnCreate, so it must not be used before that,
        /// and a null value becomes an empty title.
        /// </summary>
        public string ToolbarTitle { set { _txtToolbarTitle.Text = value ?? ""; } }

        private Asset _asset;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.activity_dispatch);

            _toolbar = FindViewById<AndroidX.AppCompat.Widget.Toolbar>(Resource.Id.toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle);
            _btnToolbarLogOff = FindViewById<Button>(Resource.Id.btnToolbarLogOff);

            // Read before SetupUi because both the toolbar title and the fragment use the asset.
            _asset = DispatchProvider.GetTargetAsset();

            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            switch (item.ItemId)
            {
                case Android.Resource.Id.Home: // Back button
                    OnBackPressed();
                    return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        public override void OnBackPressed()
        {
            PlatformUi.ShowConfirmation(this, "Current dispatch requests will be rejected", "Log off duty?", OnBackPressed_onLogOffDuty, onBackPressed_onRemainLoggedOn,
                null, false, true, "Yes", "No", "Maybe");
        }

        private void SetupUi()
        {
            try
            {
                SetSupportActionBar(_toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);

                // With a null asset the title ends right after the dash.
                _txtToolbarTitle.Text = $"Dispatch - {_asset?.Name}";
                _btnToolbarLogOff.Click += (sender, args) => OnBackPressed();

                LoadFragment();
            }
            catch (Exception ex)
            {
                // Any setup failure ends in signing out once the user dismisses the message.
                PlatformUi.ShowInformation(this, "Please try again", "Error While Loading", () => LogExceptionAndSignOut(ex));
            }
        }

        private void LoadFragment()
        {
            DispatchFragment = new DispatchFragment(this, _asset);
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.dispatchFrame, this.DispatchFragment).Commit();
        }

        #region Dialog callbacks

        private void OnBackPressed_onLogOffDuty()
        {
            var hasInternetAccess = Connectivity.NetworkAccess == NetworkAccess.Internet;
            // base.OnBackPressed skips this class's override, so the confirmation dialog is not
            // shown a second time.
            SharedUi.LogOffDispatch(this, hasInternetAccess, LogOffDispatch_onError, () => base.OnBackPressed());
        }

        private void onBackPressed_onRemainLoggedOn()
        {
            var hasInternetAccess = Connectivity.NetworkAccess == NetworkAccess.Internet;
            // Reads the asset again from the provider rather than using the field.
            var assetId = DispatchProvider.GetTargetAsset().Id;
            SharedUi.LogOnForDispatch(this, hasInternetAccess, assetId, ex => PlatformUi.LogExceptionAndContinue(this, ex));
        }

        private void LogOffDispatch_onError(Exception ex)
        {
            PlatformUi.LogExceptionAndContinue(this, ex);
            // Closes the screen even though log-off failed.
            base.OnBackPressed();
        }

        #endregion
    }
}
