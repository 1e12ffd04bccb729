/*
 * Shows checklist submissions, either for one asset or for the active checklist. OnCreate takes
 * the target asset only when the submission filter is Asset, binds the toolbar views and calls
 * SetupUi. SetupUi sets up the action bar and title and places a ChecklistSubmissionFragment,
 * built with this activity and the possibly null asset, into the frame layout. Each resume
 * refreshes the right toolbar button to match current internet access, and setup errors show a
 * dialog that logs the exception and signs the user out.
 */
using Android.App;
using Android.Content.PM;
using Android.Graphics.Drawables;
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class ChecklistSubmissionActivity : BaseActivity
    {
        #region Private Ui

        private Toolbar _toolbar;
        private TextView _txtToolbarTitle, _txtToolbarCount;
        private ImageButton _btnToolbarRightItem;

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
        /// Wraps the count in parentheses, so 3 shows as "(3)", while null clears the text.
        /// </summary>
        public int? ToolbarCount { set => _txtToolbarCount.Text = !value.HasValue ? string.Empty : $"({value})"; }

        #endregion

        #region Protected Methods

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            SetContentView(Resource.Layout.ChecklistSubmission);

            //Get the target asset selected by the user on the asset list page
            _asset = ChecklistProvider.GetChecklistSubmissionFilter() == ChecklistFilter.Asset ? ChecklistProvider.GetTargetSubmissionAsset() : null;

            _toolbar = FindViewById<Toolbar>(Resource.Id.checklist_submission_toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txt_toolbar_title);
            _txtToolbarCount = FindViewById<TextView>(Resource.Id.txt_toolbar_count);
            _btnToolbarRightItem = FindViewById<ImageButton>(Resource.Id.btn_toolbar_right_item);

            SetupUi();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Repeated on every resume so the icon matches connectivity; only full internet access
            // counts as online.
            SharedUi.ConfigureDispatchStatusIcon(this, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, _btnToolbarRightItem);
        }

        #endregion

        #region Event Methods

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                // The up arrow is treated as back, and returning true marks the item as handled.
                OnBackPressed();
                return true;
            }
            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region Private Methods

        private void SetupUi()
        {
            try
            {
                //Set up navigation bar for this activity
                SetSupportActionBar(_toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(DrataNix.Mobile.Droid.Ui.Helper.StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_action_navigation_arrow_back_24dp, Resource.Color.colorWhite));
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                // An asset named "A1" gives "Checklist Submissions - A1". With no asset, or an
                // asset with a null name, the active checklist's name is used instead.
                _txtToolbarTitle.Text = "Checklist Submissions - " + (_asset?.Name ?? ChecklistProvider.GetActiveChecklist().Name);

                LoadFragment();
            }
            catch (Exception ex)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error While Loading", () => LogExceptionAndSignOut(ex));
            }
        }

        private void LoadFragment()
        {
            var frag = new ChecklistSubmissionFragment(this, _asset);
            // Logs a navigation event before the fragment transaction is committed.
            Logger.LogEvent("ChecklistSubmissionActivity: Navigate to checklist submission Frag");

            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.frame_layout, frag).Commit();
        }

        #endregion
    }
}
