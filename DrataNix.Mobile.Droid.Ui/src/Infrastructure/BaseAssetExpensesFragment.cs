/*
 * Shows one asset's expenses from the last month in a pull-to-refresh list, and lets the user open
 * an expense for editing or start a new one. The asset is read from IAssetExpenseProvider when the
 * fragment is built with a parent and a user. OnCreateView binds the views, wires handlers in
 * SetupUi and starts a load through ISharedUi. The load reports back to
 * RefreshAssetExpenses_onError or RefreshAssetExpenses_onRefreshed; both stop the two refresh
 * spinners. On success the list is sorted and either the list layout or the empty-state layout is
 * shown. Item clicks and the add button move the host's view pager to its second page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using Google.Android.Material.Tabs;
using Plugin.CurrentActivity;
using AndroidX.SwipeRefreshLayout.Widget;
using AndroidX.ViewPager.Widget;
using StickyListHeaders;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;
using User = DrataNix.Mobile.Core.Model.User;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class BaseAssetExpensesFragment : Fragment
    {
        #region Properties

        protected BaseActivity ParentContext { get; set; }
        /// <summary>
        /// Each service is resolved from the container on first access and cached in its backing
        /// field, so later reads reuse the same instance.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Unity.Container.Resolve<ISharedUi>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());
        public IAssetExpenseProvider AssetExpenseProvider => _assetExpenseProvider ?? (_assetExpenseProvider = Unity.Container.Resolve<IAssetExpenseProvider>());


        #endregion Properties

        #region Private Variable

        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IAssetExpenseProvider _assetExpenseProvider;

        private SwipeRefreshLayout _pulAssetExpenses;
        private SwipeRefreshLayout _pulNoAssetExpenses;
        private StickyListHeadersListView _lstAssetExpenses;
        private ImageView _imgAddExpense;
        private TextView _txtNoAssetExpenses;
        /// <summary>
        /// Both are readonly and set only by the two-argument constructor; when only the
        /// parameterless constructor runs, _targetAsset stays null and RefreshAssetExpenses makes
        /// no request.
        /// </summary>
        private readonly Asset _targetAsset;
        private readonly User _user;

        #endregion Private Variable

        #region Public Methods

        /// <summary>
        /// this() runs first, so RetainInstance is set before these fields; the asset is fetched
        /// once here and stays fixed for the fragment's life.
        /// </summary>
        public BaseAssetExpensesFragment(BaseActivity parentContext, User user) : this()
        {
            ParentContext = parentContext;
            _user = user;
            _targetAsset = AssetExpenseProvider.GetAssetExpenseAsset();
        }

        public BaseAssetExpensesFragment()
        {
            // Keeps this instance, with its readonly asset and user, across configuration changes
            // instead of recreating it.
            RetainInstance = true;
        }

        #endregion Public Methods

        #region Overrides

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.AssetExpensesFragment, container, false);
            _pulAssetExpenses = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulAssetExpenses);
            _pulNoAssetExpenses = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulNoAssetExpenses);
            // The list is looked up inside the list's own refresh layout, so it must be a child of
            // pulAssetExpenses in the layout.
            _lstAssetExpenses = _pulAssetExpenses.FindViewById<StickyListHeadersListView>(Resource.Id.lstAssetExpenses);
            _imgAddExpense = view.FindViewById<ImageView>(Resource.Id.imgAddExpense);
            _txtNoAssetExpenses = view.FindViewById<TextView>(Resource.Id.txtNoAssetExpenses);

            // SetupUi and the refresh need the fields above to be bound first. After the load is
            // started, the empty-state layout is shown with its message hidden until
            // RefreshAssetExpenses_onRefreshed renders the real result.
            SetupUi();
            RefreshAssetExpenses(true, false);
            RenderResult(false, true);

            return view;
        }

        #endregion Overrides

        #region Methods

        public void RefreshAssetExpenses(bool forceRefresh, bool showLoader)
        {
            if (forceRefresh)
            {
                // If either spinner is idle, both are turned on so the two layouts stay in step.
                if (!_pulAssetExpenses.Refreshing || !_pulNoAssetExpenses.Refreshing)
                {
                    _pulAssetExpenses.Refreshing = true;
                    _pulNoAssetExpenses.Refreshing = true;
                }
            }

            // Without an asset there is nothing to load, so no request is made.
            if (_targetAsset == null)
            {
                return;
            }

            RenderResult(true, false);
            // The window runs from HoursInMonth hours before now up to now, both in UTC. The
            // online flag is true only when Connectivity reports internet access. The error and
            // success callbacks below receive the outcome.
            var hoursInMonth = DrataNix.Mobile.Common.Utilities.Time.HoursInMonth;
            SharedUi.LoadAssetExpenses(ParentContext, Connectivity.NetworkAccess.Equals(NetworkAccess.Internet),
                _targetAsset.Id, DateTime.UtcNow.AddHours(-hoursInMonth), DateTime.UtcNow, RefreshAssetExpenses_onError, RefreshAssetExpenses_onRefreshed, null, forceRefresh, showLoader);
        }

        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        private void SetupUi()
        {
            // Prefers the attached activity; when detached and no parent was given, falls back to
            // the current activity from CrossCurrentActivity. Either must be a BaseActivity or the
            // cast throws.
            if (Activity != null || ParentContext == null)
            {
                ParentContext = (BaseActivity)(Activity ?? CrossCurrentActivity.Current.Activity);
            }

            // Both refresh layouts force a reload without the loader, since the spinner already
            // shows progress.
            _pulAssetExpenses.Refresh += (sender, args) => { RefreshAssetExpenses(true, false); };
            _pulNoAssetExpenses.Refresh += (sender, args) => { RefreshAssetExpenses(true, false); };
            _lstAssetExpenses.ItemClick += lstAssetExpenses_ItemClick;
            _imgAddExpense.Click += imgAddExpense_OnClick;
        }

        private void lstAssetExpenses_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var viewPager = ParentContext.FindViewById<ViewPager>(Resource.Id.assetExpenseTabsViewPager);
            var tabLayout = ParentContext.FindViewById<TabLayout>(Resource.Id.assetExpenseTabs);

            // The tab layout's context is cast to the hosting AssetExpensesActivity, which
            // receives the selected expense and the edit flag.
            var parent = (AssetExpensesActivity)tabLayout.Context;

            // e.Position indexes the adapter directly. The second tab is then relabelled and shown
            // with a smooth scroll.
            parent.SelectedAssetExpense = ((AssetExpensesListAdapter)_lstAssetExpenses.Adapter).ElementAt(e.Position);
            parent.EditExpense = true;

            tabLayout.GetTabAt(1).SetText("Edit Expense");
            viewPager.SetCurrentItem(1, true);
        }

        private void imgAddExpense_OnClick(object sender, EventArgs e)
        {
            // Switches to the second page without setting SelectedAssetExpense, EditExpense or the
            // tab text, so whatever the host holds for those is left as it is.
            var viewPager = ParentContext.FindViewById<ViewPager>(Resource.Id.assetExpenseTabsViewPager);

            viewPager.SetCurrentItem(1, true);
        }

        private void RefreshAssetExpenses_onError(Exception ex)
        {
            // A load failure signs the user out through the parent activity, and both spinners are
            // then stopped.
            LogExceptionAndSignOut(ex);

            _pulAssetExpenses.Refreshing = false;
            _pulNoAssetExpenses.Refreshing = false;
        }

        /// <summary>
        /// Virtual so subclasses can change how a loaded result is shown.
        /// </summary>
        protected virtual void RefreshAssetExpenses_onRefreshed(List<AssetExpense> assetExpenses)
        {
            PlatformUi.HideLoader();
            // A non-empty list shows the list layout; an empty one shows the empty-state layout
            // with its message visible.
            RenderResult(assetExpenses.Count != 0, false);

            // Newest first: expenses captured on the 3rd and the 10th appear as the 10th, then the
            // 3rd.
            assetExpenses = assetExpenses.OrderByDescending(x => x.DateCapturedUtc).ToList();

            _pulAssetExpenses.Refreshing = false;
            _pulNoAssetExpenses.Refreshing = false;

            // The adapter is created on the first result and reused afterwards, swapping in the
            // new list through Refresh.
            if (_lstAssetExpenses.Adapter == null)
            {
                _lstAssetExpenses.Adapter = new AssetExpensesListAdapter(ParentContext, assetExpenses, _user);
            }
            else
            {
                ((AssetExpensesListAdapter)_lstAssetExpenses.Adapter).Refresh(assetExpenses);
            }
        }

        /// <summary>
        /// refresh picks the visible layout: true shows the list and false the empty state. The
        /// message text is hidden only on the initial load.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            if (refresh)
            {
                _pulAssetExpenses.Visibility = ViewStates.Visible;
                _pulNoAssetExpenses.Visibility = ViewStates.Gone;
            }
            else
            {
                _pulAssetExpenses.Visibility = ViewStates.Gone;
                _pulNoAssetExpenses.Visibility = ViewStates.Visible;
            }

            _txtNoAssetExpenses.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;           
        }
        #endregion Methods
    }
}
