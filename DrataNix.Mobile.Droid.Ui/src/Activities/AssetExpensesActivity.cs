/*
 * Hosts a two-tab screen for the expenses of the asset currently held by the asset expense
 * provider. Tab 0 lists expenses and tab 1 captures or edits one. The launching intent's
 * "SerializedParameter" extra chooses the starting tab. Setting SelectedAssetExpense and
 * EditExpense hands an expense to the capture tab: on the next pager scroll-state change the
 * capture fragment is filled with it and put into edit mode. Leaving the capture tab clears its
 * form and restores its title, and backing out from the list tab clears the provider's asset and
 * closes the activity.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.ViewPager.Widget;
using Google.Android.Material.Tabs;
using System;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Unity;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = StyleHelper.MainThemeName, ScreenOrientation = ScreenOrientation.Portrait)]
    public class AssetExpensesActivity : BaseActivity
    {
        private IAssetExpenseProvider _assetExpenseProvider;

        private TextView _txtBack;
        private TabLayout _tabLayout;
        private ViewPager _viewPager;
        private bool _wasInBackground;
        private int _targetIndex;
        private ImageButton _btnToolbarRightItem;

        #region Properties

        public AssetExpense SelectedAssetExpense { get; set; }
        public bool EditExpense { get; set; }
        /// <summary>
        /// Resolved from the Unity container on first access and cached in the field after that.
        /// </summary>
        public IAssetExpenseProvider AssetExpenseProvider => _assetExpenseProvider ?? (_assetExpenseProvider = Infrastructure.Unity.Container.Resolve<IAssetExpenseProvider>());

        /// <summary>
        /// Write-only: a value of 3 sets the first tab's title to "View Expenses (3)". It is only
        /// usable after SetupUi has bound the tab layout to the pager, because the tabs are created
        /// from the adapter's pages.
        /// </summary>
        public int AssetExpensesCount
        {
            set
            {
                _tabLayout.GetTabAt(0).SetText($"View Expenses ({value})");
            }
        }

        #endregion

        #region Page Events

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.AssetExpensesLayout);

            // Starts with no pending edit handoff, so the first scroll-state change does not fill
            // the capture form.
            SelectedAssetExpense = null;
            EditExpense = false;

            _txtBack = FindViewById<TextView>(Resource.Id.txtBack);
            // The provider must already hold an asset when this activity starts, because its name
            // is read here for the title.
            _txtBack.Text = "Asset Expenses - " + AssetExpenseProvider.GetAssetExpenseAsset().Name;
            _tabLayout = FindViewById<TabLayout>(Resource.Id.assetExpenseTabs);
            _viewPager = FindViewById<ViewPager>(Resource.Id.assetExpenseTabsViewPager);
            _btnToolbarRightItem = FindViewById<ImageButton>(Resource.Id.btnToolbarRightItem);

            var screen = Intent.GetStringExtra("SerializedParameter");

            // Any other or missing value leaves _targetIndex at its default of 0, which is the
            // list tab.
            switch (screen)
            {
                case "view":
                    _targetIndex = 0;
                    break;
                case "capture":
                    _targetIndex = 1;
                    break;
            }

            SetupUi();
            // Called after SetupUi because the adapter must exist first. Passing false shows the
            // starting tab without a scroll animation.
            _viewPager.SetCurrentItem(_targetIndex, false);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            try
            {
                base.OnActivityResult(requestCode, resultCode, data);

                // Keeps the flag set only when the returned data has no nonzero "AssetId". A null
                // data intent counts as 0.
                _wasInBackground = _wasInBackground && (data?.GetIntExtra("AssetId", 0) ?? 0) == 0;
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            SharedUi.ConfigureDispatchStatusIcon(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _btnToolbarRightItem);
        }

        protected override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        public override void OnBackPressed()
        {
            // On the capture tab, back discards the form and edit mode and returns to the list tab
            // instead of closing the activity.
            if (_tabLayout.SelectedTabPosition != 0)
            {
                var captureFragment = (AssetExpenseCaptureFragment)((FragmentAdapter)_viewPager.Adapter).GetItem(1);
                captureFragment.CleanForm();
                captureFragment.ToggleEditMode(false);

                _tabLayout.GetTabAt(1).SetText("Add Expense");

                _tabLayout.GetTabAt(0).Select();
            }
            else
            {
                base.OnBackPressed();
                // Releases the provider's asset on exit, so the next launch must set one again
                // before OnCreate reads its name.
                AssetExpenseProvider.ClearAssetExpenseAsset();
                Finish();
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        #endregion

        #region Event Handlers & Methods

        private void SetupUi()
        {
            try
            {
                var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(StyleHelper.TintedDrawableFromResource(this, Resource.Drawable.ic_action_back, Resource.Color.styleBaseHighlightDarkGrey));
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);

                var authenticatedUser = UserProvider.GetAuthenticatedUser();
                var adapter = new FragmentAdapter(SupportFragmentManager);
                // The order of these calls fixes the page indices at 0 for the list and 1 for the
                // capture form. Every GetItem(0) and GetItem(1) cast in this class relies on that
                // order.
                adapter.AddFragment(new AssetExpensesFragment(this, authenticatedUser), "View Expenses");
                adapter.AddFragment(new AssetExpenseCaptureFragment(this, authenticatedUser), "Add Expense");
                _viewPager.Adapter = adapter;
                _viewPager.PageSelected += ViewPager_PageSelected;
                _viewPager.PageScrollStateChanged += ViewPager_OnPageScrollStateChanged;

                _txtBack.Click += (sender, args) => { OnBackPressed(); };
                _tabLayout.SetupWithViewPager(_viewPager);
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
            }
        }

        private void ViewPager_PageSelected(object sender, ViewPager.PageSelectedEventArgs e)
        {
            // Reloads the list each time its tab is entered, so edits saved on the capture tab
            // show up.
            if (e.Position == 0)
                ((AssetExpensesFragment) ((FragmentAdapter) _viewPager.Adapter).GetItem(0)).RefreshAssetExpenses(true, false);
        }

        /// <summary>
        /// Runs on every scroll state change (dragging, settling, idle), so a single swipe can
        /// reach it more than once.
        /// </summary>
        private void ViewPager_OnPageScrollStateChanged(object sender, ViewPager.PageScrollStateChangedEventArgs pageScrollStateChangedEventArgs)
        {
            if (EditExpense)
            {
                var captureFragment = (AssetExpenseCaptureFragment) ((FragmentAdapter) _viewPager.Adapter).GetItem(1);
                captureFragment.PopulateForm(SelectedAssetExpense);
                captureFragment.ToggleEditMode(true);

                // The handoff is consumed once, so later scroll-state changes do not refill the
                // form with the same expense.
                SelectedAssetExpense = null;
                EditExpense = false;
            }
            else
            {
                // When nothing is being handed over, moving toward the capture tab refreshes the
                // list. Being on the list tab resets the capture form and its "Add Expense" title.
                if (_tabLayout.SelectedTabPosition == 1)
                {
                    ((AssetExpensesFragment) ((FragmentAdapter) _viewPager.Adapter).GetItem(0)).RefreshAssetExpenses(true, false);
                }
                else if (_tabLayout.SelectedTabPosition == 0)
                {
                    var captureFragment = (AssetExpenseCaptureFragment) ((FragmentAdapter) _viewPager.Adapter).GetItem(1);
                    captureFragment.CleanForm();
                    captureFragment.ToggleEditMode(false);

                    _tabLayout.GetTabAt(1).SetText("Add Expense");
                }
            }
        }

        #endregion
    }
}
