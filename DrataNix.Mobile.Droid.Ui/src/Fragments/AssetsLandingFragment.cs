/*
 * Builds the asset landing screen: a ViewPager of asset tabs tied to a TabLayout, the organisation
 * name as toolbar title, and a filter button that belongs to the host activity. SetupUi fills the
 * adapter with AssetsFragment and FavouritesFragment pages and wires the tab swipe and filter
 * events. Swiping tabs and confirming a filter both refresh the visible page through
 * RefreshAssets. OnResume re-shows the filter button, and OnDestroy hides it and removes the child
 * page fragments. Load errors and failed refreshes sign the user out.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Google.Android.Material.Tabs;
using Plugin.CurrentActivity;
using System;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Helper;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class AssetsLandingFragment : Fragment
    {
        private TabLayout _tabLayout;
        private ViewPager _viewPager;
        private ImageButton _btnFilter;
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        private IAssetFilterProvider _assetFilterProivder;

        protected BaseActivity ParentContext { get; set; }

        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        public IAssetFilterProvider AssetFilterProvider => _assetFilterProivder ?? (_assetFilterProivder = Infrastructure.Unity.Container.Resolve<IAssetFilterProvider>());

        public AssetsLandingFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
        }

        public AssetsLandingFragment()
        {
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_asset_landing, container, false);

            _tabLayout = view.FindViewById<TabLayout>(Resource.Id.tabTasks);
            _viewPager = view.FindViewById<ViewPager>(Resource.Id.viewpager);

            // Prefers the attached activity and keeps the constructor's context only when the
            // fragment has not been attached.
            ParentContext = Activity as BaseActivity ?? ParentContext;
            // The filter button lives in the activity's layout, not in this fragment's view, so
            // OnDestroy must hide it and detach the handler.
            _btnFilter = ((Android.App.Activity)ParentContext).FindViewById<ImageButton>(Resource.Id.btnFilter);

            SetupUi();

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // The button is shown only when the user may filter and the organisation has at least
            // one department and at least one project.
            if (AssetFilterProvider.CanAccessFilterOptions())
            {
                var organisationInfo = OrganisationProvider.GetCurrentOrganisationInfo();
                if (organisationInfo.Departments.Count > 0 && organisationInfo.Projects.Count > 0)
                {
                    // show the filter button
                    _btnFilter.Visibility = ViewStates.Visible;
                    // Removing the handler before adding it keeps one subscription, since SetupUi
                    // has already subscribed when the view was created.
                    _btnFilter.Click -= OnFilterClick;
                    _btnFilter.Click += OnFilterClick;

                    SetAssetFilterIcon();
                }
            }
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // hide and clear filter
            _btnFilter.Visibility = ViewStates.Gone;
            _btnFilter.Click -= OnFilterClick;

            // When the child manager is gone, the page fragments are not removed and the adapter
            // is not notified.
            if (ChildFragmentManager == null || ChildFragmentManager.IsDestroyed)
                return;

            for (var i = 0; i < _viewPager.Adapter.Count; i++)
            {
                var fragment = ((FragmentAdapter)_viewPager.Adapter).GetItem(i);

                // CommitAllowingStateLoss lets the removal go through even after the activity has
                // saved its state during teardown.
                ChildFragmentManager.BeginTransaction().Remove(fragment).CommitAllowingStateLoss();
            }

            if (ChildFragmentManager.BackStackEntryCount > 0)
            {
                // One pop request is queued for each back-stack entry counted at the start of the
                // loop.
                for (var i = 0; i < ChildFragmentManager.BackStackEntryCount; i++)
                {
                    ChildFragmentManager.PopBackStack();
                }
            }

            _viewPager.Adapter.NotifyDataSetChanged();
        }

        private void SetupUi()
        {
            if (ParentContext == null)
            {
                // work around to set the context if null
                ParentContext = (BaseActivity)Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;
            }

            // setup organisation name in the toolbar
            SharedUi.LoadCurrentOrganisation(ParentContext, LoadCurrentOrganisation_onError, LoadCurrentOrganisation_onSuccess);

            // The failure is logged and sign-out starts, but the method carries on and builds the
            // adapter.
            if (ChildFragmentManager == null || ChildFragmentManager.IsDestroyed)
            {
                ParentContext.LogExceptionAndSignOut(new Exception("AssetsLandingFragment: ChildFragmentManager is null"));
            }

            var adapter = new FragmentAdapter(ChildFragmentManager);

            // The two AssetsFragment flags differ per tab: (false, false) for "All Assets", (true,
            // false) for "In Trip" and (false, true) for "Disabled".
            adapter.AddFragment(new AssetsFragment(ParentContext, false, false), "All Assets");
            adapter.AddFragment(new FavouritesFragment(ParentContext), "Favourites");
            adapter.AddFragment(new AssetsFragment(ParentContext, true, false), "In Trip");

            // if user has permissions to view disabled assets
            if (UserProvider.CanEnableDisableAssets())
            {
                // The "Disabled" tab is added only with this permission, so there are three or
                // four tabs.
                adapter.AddFragment(new AssetsFragment(ParentContext, false, true), "Disabled");
            }

            _viewPager.Adapter = adapter;

            // Each scroll-state change of the pager refreshes the visible page without forcing a
            // reload.
            _viewPager.PageScrollStateChanged += ViewPagerOnPageScrollStateChanged;

            _tabLayout.SetupWithViewPager(_viewPager);

            if (AssetFilterProvider.CanAccessFilterOptions())
            {
                var organisationInfo = OrganisationProvider.GetCurrentOrganisationInfo();
                if (organisationInfo.Departments.Count > 0 && organisationInfo.Projects.Count > 0)
                {
                    // show the filter button
                    _btnFilter.Visibility = ViewStates.Visible;
                    _btnFilter.Click += OnFilterClick;

                    SetAssetFilterIcon();
                }
            }
        }

        /// <summary>
        /// Assumes the host is a LandingPageActivity; any other host makes the cast throw.
        /// </summary>
        private void LoadCurrentOrganisation_onSuccess(Api.Model.v2.Organisation organisation)
        {
            ((LandingPageActivity)ParentContext).ToolbarTitle = organisation.Name;
        }

        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            ParentContext?.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Casts the visible page to BaseAssetsFragment; any exception, including a failed cast, is
        /// logged and the user is signed out.
        /// </summary>
        private void RefreshAssets(bool forceRefresh)
        {
            try
            {
                ((BaseAssetsFragment)((FragmentAdapter)_viewPager.Adapter).GetItem(_viewPager.CurrentItem)).RefreshAssets(forceRefresh);
            }
            catch (Exception ex)
            {
                ParentContext?.LogExceptionAndSignOut(ex);
            }
        }

        // Instantly refresh the assets on each swipe
        private void ViewPagerOnPageScrollStateChanged(object sender, ViewPager.PageScrollStateChangedEventArgs pageScrollStateChangedEventArgs)
        {
            RefreshAssets(false);
        }

        private void OnFilterClick(object sender, EventArgs e)
        {
            SharedUi.ShowAssetFilterDialog(ParentContext, OnFilterClick_onError, OnFilterClick_onConfirm);
        }

        private void OnFilterClick_onError(Exception ex)
        {
            PlatformUi.ShowInformation(ParentContext, "Unable to filter assets for user", "Error filtering assets");
            PlatformUi.LogExceptionAndContinue(this, ex);
        }

        /// <summary>
        /// The icon is updated first so that it reflects the new filter, then the visible page
        /// reloads with it.
        /// </summary>
        private void OnFilterClick_onConfirm()
        {
            SetAssetFilterIcon();
            RefreshAssets(false);
        }

        /// <summary>
        /// Both icons use the same tint; only the drawable shows whether a valid filter is applied.
        /// </summary>
        private void SetAssetFilterIcon()
        {
            var filter = AssetFilterProvider.GetCurrentAssetFilter();
            if (filter != null && filter.IsValidFilterApplied())
            {
                _btnFilter.SetImageDrawable(ParentContext.TintedDrawableFromResource(Resource.Drawable.ic_asset_filter_applied, Resource.Color.app_fill_soft));
            }
            else
            {
                _btnFilter.SetImageDrawable(ParentContext.TintedDrawableFromResource(Resource.Drawable.ic_asset_filter, Resource.Color.app_fill_soft));
            }
        }
    }
}
