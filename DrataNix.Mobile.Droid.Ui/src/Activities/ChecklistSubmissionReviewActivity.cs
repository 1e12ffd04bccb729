/*
 * Hosts the review of the checklist submission that ChecklistProvider currently marks as the
 * target. OnCreate inflates the layout, binds the toolbar views and calls SetupUi. SetupUi reloads
 * the target submission, titles the toolbar with its template name and places a
 * ChecklistSubmissionReviewFragment into the child content area. OnResume refreshes the toolbar's
 * right-hand dispatch status icon from current connectivity each time the screen returns.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using Google.Android.Material.AppBar;
using Google.Android.Material.Button;
using Newtonsoft.Json;
using System;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Environment = System.Environment;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(ScreenOrientation = ScreenOrientation.Portrait, Theme = "@style/TelematicsTheme")]
    public class ChecklistSubmissionReviewActivity : BaseActivity
    {
        /// <summary>
        /// Write-only title setter that turns null into an empty string. It works only after
        /// OnCreate has bound _txtToolbarTitle.
        /// </summary>
        public string ToolbarTitle { set => _txtToolbarTitle.Text = value ?? ""; }

        Toolbar _toolbar;
        TextView _txtToolbarTitle;
        ImageButton _btnToolbarRightItem;

        ChecklistSubmission _submission;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.checklist_review);

            // The submission is read here and read again in SetupUi, so the field ends up holding
            // the value read in SetupUi.
            _submission = ChecklistProvider.GetTargetChecklistSubmission();

            _toolbar = FindViewById<Toolbar>(Resource.Id.tlb_toolbar);
            _txtToolbarTitle = FindViewById<TextView>(Resource.Id.txt_toolbar_title);
            _btnToolbarRightItem = FindViewById<ImageButton>(Resource.Id.btn_toolbar_right_item);

            SetupUi();
        }

        protected override void OnResume()
        {
            base.OnResume();
            // Runs on every resume, so the icon reflects connectivity changes made while another
            // screen was in front.
            SharedUi.ConfigureDispatchStatusIcon(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _btnToolbarRightItem);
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
            // Any exception during setup, including a null submission, leads to a dialog whose
            // callback logs the exception and signs the user out.
            try
            {
                _submission = ChecklistProvider.GetTargetChecklistSubmission();

                SetSupportActionBar(_toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_arrow_back_24dp, Resource.Color.iconColor));
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                _txtToolbarTitle.Text = _submission.ChecklistTemplateName ?? "";
                _txtToolbarTitle.Click += (sender, args) =>
                {
                        OnBackPressed();
                };

                LoadFragment();
            }
            catch (Exception exception)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error While Loading", () => LogExceptionAndSignOut(exception));
                return;
            }
        }

        void LoadFragment()
        {
            // The fragment receives this activity, and Replace swaps out whatever
            // childContentLayout already held.
            ChecklistSubmissionReviewFragment fragment = new ChecklistSubmissionReviewFragment(this);

            Logger.LogEvent("ChecklistReviewActivity: Navigate to checklist review Frag");
            SupportFragmentManager.BeginTransaction().Replace(Resource.Id.childContentLayout, fragment).Commit();
        }
    }
}
