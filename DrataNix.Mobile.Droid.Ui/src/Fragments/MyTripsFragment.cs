/*
 * Shows the signed-in driver's trips for the default history period in a sticky-header list, with
 * one pull-to-refresh layout for the list and another for the empty state. Services come lazily
 * from the Unity container. OnCreateView binds the views, SetupUi resolves the host activity and
 * wires events, and RefreshMyTrips asks SharedUi for trips. RefreshDriverTrips_onLoaded then sorts
 * them newest first, swaps the layouts, updates the toolbar count and fills the adapter. Tapping a
 * trip, allowed only for users who can manage trips, loads its points and opens ManageTripActivity
 * with them serialized as JSON.
 */
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using StickyListHeaders;
using System;
using System.Collections.Generic;
using System.Linq;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;
using Exception = System.Exception;
using Type = System.Type;
using User = DrataNix.Mobile.Core.Model.User;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class MyTripsFragment : Fragment
    {
        #region Private Fields and Properties

        /// <summary>
        /// Backing fields for the lazy properties below; each stays null until its property is
        /// first read.
        /// </summary>
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private ITripProvider _tripProvider;
        private IUserProvider _userProvider;
        private ISettingProvider _settingProvider;
        private ILogger _logger;
        private SwipeRefreshLayout _pulMyTrips;
        private SwipeRefreshLayout _pulNoTrips;
        private TextView _txtNoTrips;
        private StickyListHeadersListView _lstMyTrips;
        /// <summary>
        /// Read once at construction and never updated, so RefreshMyTrips uses the driver id of
        /// whoever was signed in then.
        /// </summary>
        private readonly User _user;

        /// <summary>
        /// The first read resolves the service from the container and caches it; later reads return
        /// the cached instance.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
        public ITripProvider TripProvider => _tripProvider ?? (_tripProvider = Infrastructure.Unity.Container.Resolve<ITripProvider>());
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
        public ISettingProvider SettingProvider => _settingProvider ?? (_settingProvider = Infrastructure.Unity.Container.Resolve<ISettingProvider>());
        public ILogger Logger => _logger ?? (_logger = Infrastructure.Unity.Container.Resolve<ILogger>());

        protected BaseActivity ParentContext { get; set; }
        private bool _wasInBackground;
        #endregion

        #region Constructors and Destructors

        /// <summary>
        /// Chains to the parameterless constructor so RetainInstance and the user lookup also
        /// happen here.
        /// </summary>
        public MyTripsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
            _user = UserProvider.GetAuthenticatedUser();
        }

        public MyTripsFragment()
        {
            // Keeps this fragment instance across configuration changes instead of recreating it.
            RetainInstance = true;
            _user = UserProvider.GetAuthenticatedUser();
        }

        #endregion

        #region Fragment Overrides

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // Inflate the layout
            var view = inflater.Inflate(Resource.Layout.fragment_my_trips, container, false);

            _pulMyTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulMyTrips);
            _pulNoTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulNoTrips);
            _txtNoTrips = view.FindViewById<TextView>(Resource.Id.txtNoTrips);
            // The trip list sits inside the list's refresh layout, so it is looked up there.
            _lstMyTrips = _pulMyTrips.FindViewById<StickyListHeadersListView>(Resource.Id.lstMyTrips);

            // Must run before the first load because it sets ParentContext, which the load calls
            // use.
            SetupUi();
            // First load: cache allowed, spinner shown.
            RefreshMyTrips(false, true, false);

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();
            // Skips the first resume after creation, since OnCreateView has already loaded.
            if (!_wasInBackground) return;
            RefreshMyTrips(true, true, false);
            _wasInBackground = false;
        }

        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        #endregion

        #region Public Methods

        public void RefreshMyTrips(bool forceRefresh, bool showSpinner, bool showLoader)
        {
            // Both layouts get the spinner flag, so whichever one is visible shows it.
            if (showSpinner && (!_pulMyTrips.Refreshing || !_pulNoTrips.Refreshing))
            {
                _pulMyTrips.Refreshing = true;
                _pulNoTrips.Refreshing = true;
            }

            // Shows the list layout and hides the empty layout while loading.
            RenderResult(true);

            // Users without a driver id get a message and no trip request.
            if (_user.DriverId == null)
            {
                PlatformUi.ShowInformation(ParentContext, "You don't appear to be a driver", null);
                return;
            }

            // Example: a period of 30 requests trips from 30 days before now (UTC) up to now.
            var defaultTripHistoryPeriod = SettingProvider.GetDefaultTripHistoryPeriod();

            // Passes whether the device has internet access; results arrive through the two
            // callbacks below.
            SharedUi.LoadDriverTrips(ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet, (int) _user.DriverId,
                DateTime.UtcNow.AddDays(-defaultTripHistoryPeriod), DateTime.UtcNow,
                forceRefresh, RefreshDriverTrips_onError, RefreshDriverTrips_onLoaded);
        }

        #endregion

        #region Protected Methods

        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Any parameter travels to the target activity as the "SerializedParameter" intent extra.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_in_left,
            int exitAnimation = Resource.Animation.slide_out_right)
        {
            var intent = new Intent(ParentContext, activity);
            if (parameter != null) intent.PutExtra("SerializedParameter", parameter);

            StartActivity(intent);
            // Applies the transition to the host activity right after starting the new one.
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        #endregion

        #region Private Methods

        private void SetupUi()
        {
            // Prefers the attached activity; if there is none and ParentContext is unset, falls
            // back to the plugin's current activity. A ParentContext passed in is kept only while
            // the fragment is detached.
            if (Activity != null || ParentContext == null)
                ParentContext = (BaseActivity) (Activity ?? CrossCurrentActivity.Current.Activity);

            SharedUi.LoadCurrentOrganisation(ParentContext, LoadCurrentOrganisation_onError, LoadCurrentOrganisation_onSuccess);

            {
                ((LandingPageActivity)ParentContext).ToolbarCount = null;
            }

            // Pulling either layout always forces a fresh load.
            _pulMyTrips.Refresh += (sender, args) => RefreshMyTrips(true, true, false);
            _pulNoTrips.Refresh += (sender, args) => RefreshMyTrips(true, true, false);

            // For other users, tapping a row does nothing.
            if (UserProvider.CanManageTrips())
                _lstMyTrips.ItemClick += lstMyTrips_ItemClick;
        }

        private void LoadCurrentOrganisation_onSuccess(Api.Model.v2.Organisation organisation)
        {
            {
                ((LandingPageActivity)ParentContext).ToolbarTitle = organisation.Name;
            }
        }

        /// <summary>
        /// Falls back to a fixed toolbar title, then logs without signing out.
        /// </summary>
        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            {
                ((LandingPageActivity)ParentContext).ToolbarTitle = "My Trips";
            }
            ParentContext?.LogExceptionAndContinue(ex);
        }

        private void lstMyTrips_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Maps the tapped row position to its trip through the adapter; a null result prompts
            // the user and offers a forced reload.
            var trip = ((TripsListAdapter) _lstMyTrips.Adapter).ElementAt(e.Position);

            if (trip == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Please select the trip again", "Unable to load trip", () => RefreshMyTrips(true, true, false));
                return;
            }

            // Stores the tapped trip in the provider before its points are requested.
            TripProvider.SetTargetTrip(trip);

            SharedUi.LoadTripPoints(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, trip.TripId,
                LoadTripPoints_onError, LoadTripPoints_onLoaded, null, true);
        }

        private void LoadTripPoints_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// The points array and truncation flag are passed together as one JSON string in the
        /// intent extra.
        /// </summary>
        protected virtual void LoadTripPoints_onLoaded(KeyValuePair<double[][], bool> pointsAndTruncationState)
        {
            PlatformUi.HideLoader();
            Logger.LogEvent("MyTripFrag: Navigate to manage trip from driver trips");
            NavigateTo(typeof(ManageTripActivity), JsonConvert.SerializeObject(pointsAndTruncationState));
        }

        /// <summary>
        /// A failed trip load signs the user out and stops both spinners.
        /// </summary>
        private void RefreshDriverTrips_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);

            _pulMyTrips.Refreshing = false;
            _pulNoTrips.Refreshing = false;
        }

        /// <summary>
        /// An empty result shows the no-trips layout. The adapter is created on the first load and
        /// refreshed in place afterwards.
        /// </summary>
        protected virtual void RefreshDriverTrips_onLoaded(List<Trip> driverTrips)
        {
            PlatformUi.HideLoader();
            RenderResult(driverTrips.Count != 0);

            {
                ((LandingPageActivity)ParentContext).ToolbarCount = driverTrips.Count;
            }

            driverTrips = driverTrips.OrderByDescending(t => t.StartTimeUtc).ToList();

            _pulMyTrips.Refreshing = false;
            _pulNoTrips.Refreshing = false;

            if (_lstMyTrips.Adapter == null)
            {
                _lstMyTrips.Adapter = new TripsListAdapter(ParentContext, driverTrips, true);
                return;
            }

            ((TripsListAdapter) _lstMyTrips.Adapter).Refresh(driverTrips);
        }

        /// <summary>
        /// When refresh is true the list layout is shown and the empty layout hidden; otherwise the
        /// reverse. The no-trips text is hidden only when isInitialLoad is true.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad = false)
        {
            if (refresh)
            {
                _pulMyTrips.Visibility = ViewStates.Visible;
                _pulNoTrips.Visibility = ViewStates.Gone;
            }
            else
            {
                _pulMyTrips.Visibility = ViewStates.Gone;
                _pulNoTrips.Visibility = ViewStates.Visible;
            }

            // Respect initial setting of visibility
            _txtNoTrips.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }

        #endregion
    }
}
