/*
 * Shows a tabbed assets screen. When its view is created, it fills a FragmentAdapter with asset
 * list pages, gives the adapter to the ViewPager and binds the TabLayout to that pager so that
 * each page gets a tab. It also asks the shared UI to load the current organisation, then puts the
 * organisation's name in the landing activity's toolbar, or logs the error and signs out. Each
 * change in the pager's scroll state refreshes the visible page. On destroy, the pages are removed
 * from the child fragment manager. Services come lazily from the Unity container and are cached in
 * fields.
 */
using System;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Google.Android.Material.Tabs;
using Plugin.CurrentActivity;
using Unity;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Parser = DrataNix.Mobile.Core.Utils.Parser;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// Assets landing fragment
    /// </summary>
    /// <seealso cref="Fragment" />
    public class AssetsLandingFragment : Fragment
    {
        /// <summary>
        /// Bound to _viewPager in SetupUi, so there is one tab per adapter page.
        /// </summary>
        private TabLayout _tabLayout;
        private ViewPager _viewPager;
        /// <summary>
        /// Backing fields for the lazy properties below: each stays null until its first access
        /// resolves it from the container, and is then reused.
        /// </summary>
        private DrataNix.Mobile.Ui.ISharedUi _sharedUi;
        private DrataNix.Mobile.Ui.IPlatformUi _platformUi;
        private IUserProvider _userProvider;

        /// <summary>
        /// Gets or sets the parent context.
        /// </summary>
        /// <value>
        /// The parent context.
        /// </value>
        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        /// Gets the shared UI.
        /// </summary>
        /// <value>
        /// The shared UI.
        /// </value>
        public DrataNix.Mobile.Ui.ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<DrataNix.Mobile.Ui.ISharedUi>());

        /// <summary>
        /// Gets the platform UI.
        /// </summary>
        /// <value>
        /// The platform UI.
        /// </value>
        public DrataNix.Mobile.Ui.IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<DrataNix.Mobile.Ui.IPlatformUi>());

        /// <summary>
        /// Gets the user provider.
        /// </summary>
        /// <value>
        /// The user provider.
        /// </value>
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        /// <summary>
        /// Initializes a new instance of the <see cref="AssetsLandingFragment"/> class.
        /// </summary>
        /// <param name="parentContext">The parent context.</param>
        public AssetsLandingFragment(BaseActivity parentContext)
            : this()
        {
            // When only the parameterless constructor runs, ParentContext stays null until SetupUi
            // fills it from the current activity.
            ParentContext = parentContext;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssetsLandingFragment"/> class.
        /// </summary>
        public AssetsLandingFragment()
        {
            // Keeps this fragment instance, with its fields, across configuration changes of the
            // host activity.
            RetainInstance = true;
        }

        /// <summary>
        /// Called when [create view].
        /// </summary>
        /// <param name="inflater">The inflater.</param>
        /// <param name="container">The container.</param>
        /// <param name="savedInstanceState">State of the saved instance.</param>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Use this to return your custom view for this Fragment
            View view = inflater.Inflate(Resource.Layout.fragment_assets_landing, container, false);

            // Both views must be found before SetupUi, which uses them directly.
            _tabLayout = view.FindViewById<TabLayout>(Resource.Id.tlAssetLanding);
            _viewPager = view.FindViewById<ViewPager>(Resource.Id.vpAssets);

            SetupUi();

            return view;
        }

        /// <summary>
        /// Called when [destroy].
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();
            // Cleanup needs a live child manager, so it stops here when the manager is missing or
            // destroyed.
            if (ChildFragmentManager == null || ChildFragmentManager.IsDestroyed)
            {
                return;
            }

            // Removes each page the adapter holds. CommitAllowingStateLoss lets the commit go
            // ahead even if the host's state has already been saved, as it may be this late in the
            // lifecycle.
            for (int index = 0; index < _viewPager.Adapter.Count; index++)
            {
                Fragment fragment = ((FragmentAdapter)_viewPager.Adapter).GetItem(index);
                ChildFragmentManager.BeginTransaction().Remove(fragment).CommitAllowingStateLoss();
            }

            if (ChildFragmentManager.BackStackEntryCount > 0)
            {
                for (int index = 0; index < ChildFragmentManager.BackStackEntryCount; index++)
                {
                    ChildFragmentManager.PopBackStack();
                }
            }

            // Tells the pager that the adapter's pages changed after they were removed.
            _viewPager.Adapter.NotifyDataSetChanged();
        }

        private void SetupUi()
        {
            // This covers the parameterless constructor, where no activity was passed in.
            if (ParentContext == null)
            {
                ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;
            }

            // The result comes back through the two handlers below: success sets the toolbar
            // title, and error logs and signs out.
            SharedUi.LoadCurrentOrganisation((BaseActivity)ParentContext, LoadCurrentOrganisation_onError, LoadCurrentOrganisation_onSuccess);

            if (ChildFragmentManager == null || ChildFragmentManager.IsDestroyed)
            {
                ParentContext.LogExceptionAndSignOut(new Exception("AssetsLandingFragment: ChildFragmentManager is null"));
            }

            // The pages are built anew on each view creation. The order of adding sets the tab
            // order, so a user without the enable/disable permission gets three tabs (indices 0–2)
            // and a user with it gets four.
            FragmentAdapter fragmentAdapter = new FragmentAdapter(ChildFragmentManager);
            // The two flags passed to AssetsFragment choose what each page lists: (false,false)
            // here, (true,false) for "In Trip" and (false,true) for "Disabled".
            fragmentAdapter.AddFragment(new AssetsFragment(ParentContext, false, false), "All Assets");
            fragmentAdapter.AddFragment(new FavouritesFragment(ParentContext), "Favourites");
            fragmentAdapter.AddFragment(new AssetsFragment(ParentContext, true, false), "In Trip");
            if (UserProvider.CanEnableDisableAssets())
            {
                fragmentAdapter.AddFragment(new AssetsFragment(ParentContext, false, true), "Disabled");
            }

            _viewPager.Adapter = fragmentAdapter;
            // Each scroll state change, for example when a swipe settles, triggers a non-forced
            // refresh of the current page.
            _viewPager.PageScrollStateChanged += ViewPagerOnPageScrollStateChanged;
            _tabLayout.SetupWithViewPager(_viewPager);
        }

        /// <summary>
        /// The cast means this fragment expects to be hosted in a LandingPageActivity.
        /// </summary>
        private void LoadCurrentOrganisation_onSuccess(Organisation organisation)
        {
            ((LandingPageActivity)ParentContext).ToolbarTitle = organisation.Name;
        }

        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            ParentContext?.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Finds the page at the pager's current index and casts it to BaseAssetsFragment. An
        /// exception from the lookup, the cast or the refresh is logged, and the user is signed
        /// out.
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

        private void ViewPagerOnPageScrollStateChanged(object sender, ViewPager.PageScrollStateChangedEventArgs pageScrollStateChangedEventArgs)
        {
            // Passes false, so the refresh isn't forced.
            RefreshAssets(false);
        }
    }
}
