/*
 * Shows the dispatch screen for the asset that DispatchProvider currently targets, with a log-off
 * button on the toolbar. OnCreate binds the toolbar, reads the target asset and calls SetupUi.
 * SetupUi titles the screen with the asset name and puts a new DispatchFragment into the child
 * content area, exposed through the public DispatchFragment field. Log-off asks for confirmation:
 * confirming calls SharedUi.LogOffDispatch, and declining calls SharedUi.LogOnForDispatch for the
 * target asset.
 */
using Android.App;
using Android.Content.PM;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using System;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class DispatchActivity : BaseActivity
    {
        public string ToolbarTitle { set => _txtToolbarTitle.Text = value ?? ""; }

        Toolbar _toolbar;
        TextView _txtToolbarTitle;
        Button _btnToolbarLogOff;

        Asset _asset;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.dispatch);

            _toolbar = FindViewById<Toolbar>(Resource.Id.tlb_toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txt_toolbar_title);
            _btnToolbarLogOff = FindViewById<Button>(Resource.Id.btn_toolbar_log_off);

            _asset = DispatchProvider.GetTargetAsset();

            SetupUi();
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId != Android.Resource.Id.Home)
                return base.OnOptionsItemSelected(item);

            OnBackPressed();
            return true;
        }

        void SetupUi()
        {
            try
            {
                SetSupportActionBar(_toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_arrow_back_24dp, Resource.Color.iconColor));
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                // A null asset gives just "Dispatch - ", since a null string concatenates as
                // empty.
                _txtToolbarTitle.Text = "Dispatch - " + _asset?.Name;
                _btnToolbarLogOff.Click += btnToolbarLogOff_onClick;

                LoadFragment();
            }
            catch (Exception exception)
            {
                // Any setup failure shows a dialog whose callback logs the exception and signs the
                // user out.
                PlatformUi.ShowInformation(this, "Please try again", "Error While Loading", () => LogExceptionAndSignOut(exception));
                return;
            }
        }

        void LoadFragment()
        {
            DispatchFragment = new DispatchFragment(this, _asset);
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.childContentLayout, DispatchFragment).Commit();
        }

        private void btnToolbarLogOff_onClick(object sender, EventArgs e)
        {
            // The two named callbacks handle confirm and decline; the last argument is passed as
            // null.
            PlatformUi.ShowConfirmation(this, "Current dispatch requests will be rejected", "Log off duty?", OnBackPressed_onLogOffDuty, onBackPressed_onRemainLoggedOn, null);
        }

        private void OnBackPressed_onLogOffDuty()
        {
            // OnBackPressed is passed in as a further callback, and the error handler also goes
            // back after logging.
            SharedUi.LogOffDispatch(this, Connectivity.NetworkAccess == NetworkAccess.Internet, LogOffDispatch_onError, OnBackPressed, null);
        }

        void onBackPressed_onRemainLoggedOn()
        {
            // Reads the target asset again from DispatchProvider instead of using _asset. Errors
            // are only logged, so the user stays on this screen.
            SharedUi.LogOnForDispatch
            (
                this,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                DispatchProvider.GetTargetAsset().Id,
                ex => PlatformUi.LogExceptionAndContinue(this, ex),
                null
            );
        }

        private void LogOffDispatch_onError(Exception ex)
        {
            PlatformUi.LogExceptionAndContinue(this, ex);
            OnBackPressed();
        }

        /// <summary>
        /// Public so other code can reach the fragment. It is null until LoadFragment runs, and
        /// stays null if setup throws before then.
        /// </summary>
        public DispatchFragment DispatchFragment;
    }
}
