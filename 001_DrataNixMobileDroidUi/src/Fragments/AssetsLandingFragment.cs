using Android.Content;
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.ViewPager.Widget;
using Google.Android.Material.Tabs;
using Plugin.CurrentActivity;
using System;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class AssetsLandingFragment : Fragment
    {
        #region Classes & Controls

        /// <summary>
        ///     View pager for controlling swipe tabs
        /// </summary>
        private ViewPager _viewPager;

        /// <summary>
        ///     Children (assets) tab layout controller
        /// </summary>
        private TabLayout _tabLayout;

        /// <summary>
        ///     Shared Ui
        /// </summary>
        private ISharedUi _sharedUi;

        /// <summary>
        ///     Platform Ui
        /// </summary>
        private IPlatformUi _platformUi;

        /// <summary>
        ///     User provider
        /// </summary>
        private IUserProvider _userProvider;

        /// <summary>
        ///     Getter for current activity
        /// </summary>
        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        ///     Getter for shared ui
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Unity.Container.Resolve<ISharedUi>());

        /// <summary>
        ///     Getter for platform ui
        /// </summary>
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());

        /// <summary>
        ///     Getter for user provider
        /// </summary>
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor used for generating this fragment
        /// </summary>
        /// <param name="parentContext"></param>
        public AssetsLandingFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
        }

        /// <summary>
        ///     Public constructor used for
        ///     instantiating fragments when
        ///     configuration changes
        /// </summary>
        public AssetsLandingFragment()
        {
            RetainInstance = true;
        }

        #endregion

        #region Classes

        #region Classes (Implementation)

        /// <summary>
        ///     Call back fired when the fragment is being configured
        /// </summary>
        /// <param name="inflater"></param>
        /// <param name="container"></param>
        /// <param name="savedInstanceState"></param>
        /// <returns></returns>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            //Inflate layout
            var v = inflater.Inflate(Resource.Layout.FragmentAssetsLanding, container, false);

            //Inflate controls
            _tabLayout = v.FindViewById<TabLayout>(Resource.Id.tabLayout);
            _viewPager = v.FindViewById<ViewPager>(Resource.Id.vpAssets);

            //Setup UI controls
            SetupUi();

            return v;
        }

        /// <summary>
        ///     Call back fired when the fragment is being destroyed
        /// </summary>
        public override void OnDestroy()
        {
            base.OnDestroy();

            //Check if child fragment manager is destroyed
            if (ChildFragmentManager == null || ChildFragmentManager.IsDestroyed) return;

            //Loop through applied adapter
            for (var i = 0; i < _viewPager.Adapter.Count; i++)
            {
                //Retrieve child fragment
                var childFragment = ((FragmentAdapter)_viewPager.Adapter).GetItem(i);

                //Remove fragment
                ChildFragmentManager.BeginTransaction().Remove(childFragment).CommitAllowingStateLoss();
            }

            //Check if fragments are stacked
            if (ChildFragmentManager.BackStackEntryCount > 0)
            {
                //Loop through number of fragments
                for (var i = 0; i < ChildFragmentManager.BackStackEntryCount; i++)
                    ChildFragmentManager.PopBackStack(); //Pop latest fragment
            }

            //Notify that the inner fragments have been cleared
            _viewPager.Adapter.NotifyDataSetChanged();
        }

        #endregion

        #region Declarations

        /// <summary>
        ///     Setup UI controls
        /// </summary>
        private void SetupUi()
        {
            //Retrieve current activity
            if (ParentContext == null)
                ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;

            //Retrieve current organisation
            SharedUi.LoadCurrentOrganisation(ParentContext, LoadCurrentOrganisation_onError,
                LoadCurrentOrganisation_onSuccess);

            //Check if fragment manager is destroyed
            if (ChildFragmentManager == null || ChildFragmentManager.IsDestroyed)
                ParentContext.LogExceptionAndSignOut(
                    new Exception("AssetsLandingFragment: ChildFragmentManager is null"));

            //Configure subordinate fragment adapter
            var fragmentAdapter = new FragmentAdapter(ChildFragmentManager);
            fragmentAdapter.AddFragment(new AssetsFragment(ParentContext, false), "All Assets");
            fragmentAdapter.AddFragment(new AssetsFragment(ParentContext, true), "In Trip");
            fragmentAdapter.AddFragment(new FavouritesFragment(ParentContext), "Favourites");
            _viewPager.Adapter = fragmentAdapter;

            //Register event handler for page changes
            _viewPager.PageScrollStateChanged += ViewPagerOnPageScrollStateChanged;

            //Attach tab layout control to view pager
            _tabLayout.SetupWithViewPager(_viewPager);
        }


        /// <summary>
        ///     Callback fired when the current organisation is retrieved
        /// </summary>
        /// <param name="organisation"></param>
        private void LoadCurrentOrganisation_onSuccess(Organisation organisation)
        {
            ((LandingPageActivity)ParentContext).ToolbarTitle = organisation.Name;
        }

        /// <summary>
        ///     Triggers when an error occurs while retrieving current Organisation
        /// </summary>
        /// <param name="ex"></param>
        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            ParentContext?.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        ///     Refresh assets of the currently selected tab
        /// </summary>
        private void RefreshAssets(bool forceRefresh)
        {
            try
            {
                ((BaseAssetsFragment)((FragmentAdapter)_viewPager.Adapter).GetItem(_viewPager.CurrentItem)).RefreshAssets(
                    forceRefresh);
            }
            catch (Exception ex)
            {
                ParentContext?.LogExceptionAndSignOut(ex);
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        ///     Register event handler for page changes
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="pageScrollStateChangedEventArgs"></param>
        private void ViewPagerOnPageScrollStateChanged(object sender, ViewPager.PageScrollStateChangedEventArgs
            pageScrollStateChangedEventArgs)
        {
            //Refresh assets of the current page
            RefreshAssets(false);
        }

        #endregion

        #endregion
    }
}
