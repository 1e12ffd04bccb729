/*
 * Shows a two-page tab screen for one asset's expenses: page 0 lists expenses and page 1 is a form
 * for adding or editing one. The asset comes from the resolved expense provider. Its name titles
 * the back link, and the provider's asset is cleared when the screen is left from page 0.
 * SelectedAssetExpense and EditExpense are public. While EditExpense is true, the next pager
 * scroll-state change loads SelectedAssetExpense into the form in edit mode and then resets both.
 * Pressing back on page 1 clears the form and returns to page 0 instead of closing the screen.
 */
using Google.Android.Material.Tabs;
using Newtonsoft.Json;
using System;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.AppCompat.Widget;
using AndroidX.ViewPager.Widget;
using Xamarin.Essentials;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Constant;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Fragments;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure.Dialogs;
using IAssetExpenseProvider = DrataNix.Mobile.Core.Providers.Interface.IAssetExpenseProvider;
using AssetExpense = DrataNix.Api.Model.v3.AssetExpense;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Unity;
using AndroidX.Fragment.App;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = Android.Content.PM.ScreenOrientation.Portrait)]
    public class AssetExpensesActivity : BaseActivity
    {
        private IAssetExpenseProvider _assetExpenseProvider;

        /// <summary>
        /// Resolves the provider from the Unity container on first access and caches it in the
        /// field, so later reads reuse the same instance.
        /// </summary>
        public IAssetExpenseProvider AssetExpenseProvider => _assetExpenseProvider ?? (_assetExpenseProvider = Infrastructure.Unity.Container.Resolve<IAssetExpenseProvider>());

        private TabLayout _tabLayout;
        private ViewPager _viewPager;
        private bool _wasInBackground;
        private TextView _txtBack;
        private int _targetIndex;

        /// <summary>
        /// Write-only: a value of 3 labels the first tab "View Expenses (3)". It needs _tabLayout,
        /// so it only works after OnCreate has found the tab layout.
        /// </summary>
        public int AssetExpensesCount { set => _tabLayout.GetTabAt(0).SetText($"View Expenses ({value})"); }
        public AssetExpense SelectedAssetExpense { get; set; }
        public bool EditExpense { get; set; }

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.AssetExpenses);

            // Starts with no expense pending for editing.
            SelectedAssetExpense = null;
            EditExpense = false;
            _txtBack = FindViewById<TextView>(Resource.Id.txtBack);

            // The provider must already hold an asset when this activity is created, or reading
            // Name fails.
            _txtBack.Text = "Asset Expenses - " + AssetExpenseProvider.GetAssetExpenseAsset().Name;
            _tabLayout = FindViewById<TabLayout>(Resource.Id.tabLayout);
            _viewPager = FindViewById<ViewPager>(Resource.Id.viewpager);

            // "view" opens the list page and "capture" opens the form page. Any other value, or a
            // missing extra, leaves _targetIndex at its default of 0.
            switch (Intent.GetStringExtra("SerializedParameter"))
            {
                case "view":
                    _targetIndex = 0;
                    break;
                case "capture":
                    _targetIndex = 1;
                    break;
            }

            SetupUi();
            // Runs after SetupUi because the pager has no pages until the adapter is attached.
            // Passing false jumps straight to the page without scrolling.
            _viewPager.SetCurrentItem(_targetIndex, false);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            try
            {
                base.OnActivityResult(requestCode, resultCode, data);
                // The flag stays true only if it was already true and the returned intent has no
                // nonzero AssetId. For example, data with AssetId 7 sets it to false, and a null
                // intent counts as 0.
                _wasInBackground = _wasInBackground && (data?.GetIntExtra("AssetId", 0) ?? 0) == 0;
            }
            catch (Exception ex)
            {
                LogExceptionAndSignOut(ex);
            }
        }

        protected override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        public override void OnBackPressed()
        {
            // On the form page, back discards the form, restores the default second-tab label and
            // shows the list instead of closing.
            if (_tabLayout.SelectedTabPosition != 0)
            {
                var adapter = (FragmentAdapter)_viewPager.Adapter;
                // The cast depends on page 1 being the capture fragment, the order in which
                // SetupUi adds the pages.
                var fragment = (AssetExpenseCaptureFragment)adapter.GetItem(1);
                fragment.CleanForm();
                fragment.ToggleEditMode(false);
                _tabLayout.GetTabAt(1).SetText("Add Expense");
                _tabLayout.GetTabAt(0).Select();
            }
            else
            {
                base.OnBackPressed();
                AssetExpenseProvider.ClearAssetExpenseAsset();
                Finish();
            }
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                // Finish follows OnBackPressed, so the Up button closes the screen even from the
                // form page, where OnBackPressed alone would only switch tabs.
                Finish();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        private void SetupUi()
        {
            try
            {
                var toolbar = FindViewById<Toolbar>(Resource.Id.toolbar);
                SetSupportActionBar(toolbar);
                SupportActionBar.SetDisplayShowTitleEnabled(false);
                SupportActionBar.SetHomeAsUpIndicator(Resource.Mipmap.ic_back);
                SupportActionBar.SetDisplayHomeAsUpEnabled(true);
                var user = UserProvider.GetAuthenticatedUser();

                // Page order matters: index 0 is the list and index 1 is the form. Every cast in
                // the handlers below relies on it.
                var adapter = new FragmentAdapter(SupportFragmentManager);
                adapter.AddFragment(new AssetExpensesFragment(this, user), "View Expenses");
                adapter.AddFragment(new AssetExpenseCaptureFragment(this, user), "Add Expense");

                _viewPager.Adapter = adapter;
                _viewPager.PageSelected += ViewPager_PageSelected;
                _viewPager.PageScrollStateChanged += ViewPager_OnPageScrollStateChanged;

                _txtBack.Click += (sender, args) =>
                {
                    OnBackPressed();
                };

                // Creates the tabs from the adapter's page titles, so it runs after the adapter is
                // assigned.
                _tabLayout.SetupWithViewPager(_viewPager);
            }
            catch (Exception e)
            {
                LogExceptionAndSignOut(e);
            }
        }


        private void ViewPager_PageSelected(object sender, ViewPager.PageSelectedEventArgs e)
        {
            // Only selecting the list page refreshes it.
            if (e.Position != 0)
            {
                return;
            }

            var adapter = (FragmentAdapter)_viewPager.Adapter;
            var fragment = (AssetExpensesFragment)adapter.GetItem(0);
            fragment.RefreshAssetExpenses(true, false);
        }

        private void ViewPager_OnPageScrollStateChanged(object sender, ViewPager.PageScrollStateChangedEventArgs pageScrollStateChangedEventArgs)
        {

            // Scroll state changes several times during one swipe (dragging, settling, idle). The
            // pending edit is applied at the first change and cleared at once, so it is applied
            // only once.
            if (EditExpense)
            {
                var adapter = (FragmentAdapter)_viewPager.Adapter;
                var fragment = (AssetExpenseCaptureFragment)adapter.GetItem(1);
                fragment.PopulateForm(SelectedAssetExpense);
                fragment.ToggleEditMode(true);
                SelectedAssetExpense = null;
                EditExpense = false;
            }
            else
            {
                // With no edit pending, the list page is refreshed while the form is selected, and
                // the form is cleared while the list is selected.
                if (_tabLayout.SelectedTabPosition == 1)
                {
                    var adapter = (FragmentAdapter)_viewPager.Adapter;
                    var fragment = (AssetExpensesFragment)adapter.GetItem(0);
                    fragment.RefreshAssetExpenses(true, false);
                }
                else if (_tabLayout.SelectedTabPosition == 0)
                {
                    var adapter = (FragmentAdapter)_viewPager.Adapter;
                    var fragment = (AssetExpenseCaptureFragment)adapter.GetItem(1);
                    fragment.CleanForm();
                    fragment.ToggleEditMode(false);
                    _tabLayout.GetTabAt(1).SetText("Add Expense");
                }
            }
        }
    }
}
