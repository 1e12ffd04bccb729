/*
 * Shows the signed-in driver's trips from the last month in a sticky-header list with
 * pull-to-refresh, and switches to a separate empty-state layout when no trips come back.
 * OnCreateView finds the views, wires the refresh and click handlers, then starts a first load.
 * RefreshMyTrips asks SharedUi for the driver's trips, and the loaded callback sorts them, updates
 * the toolbar count and fills the adapter. For users who can manage trips, tapping a trip stores
 * it as the target trip, loads its points and opens the manage-trip screen with those points.
 * Services are resolved from the Unity container the first time they are used.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Android.Content;
using Android.OS;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Android.Util;
using Android.Views;
using Android.Widget;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using StickyListHeaders;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Parameters;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{

    public class MyTripsFragment : Fragment
    {
        /// <summary>
        /// Backing fields for the service properties below; each stays null until its property is
        /// first read, and the resolved instance is then cached.
        /// </summary>
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private ITripProvider _tripProvider;
        private IUserProvider _userProvider;

        /// <summary>
        /// One refresh layout wraps the trip list and the other wraps the no-trips text;
        /// RenderResult makes one of them visible and the other gone.
        /// </summary>
        private SwipeRefreshLayout _pulMyTrips;
        private SwipeRefreshLayout _pulNoTrips;
        private TextView _txtNoTrips;

        private StickyListHeadersListView _lstMyTrips;

        /// <summary>
        /// Only the BaseActivity constructor sets this; when the parameterless constructor is used
        /// it stays null, and RefreshMyTrips asks UserProvider for the user on each call instead.
        /// </summary>
        private readonly Core.Model.User _user;
        /// <summary>
        /// Set in OnPause and cleared in OnResume, so only a resume after a pause reloads; the
        /// first resume after creation relies on the load started in OnCreateView.
        /// </summary>
        private bool _wasInBackground;

        /// <summary>
        /// Chains to the parameterless constructor so RetainInstance is set on this path as well.
        /// </summary>
        public MyTripsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
            _user = UserProvider.GetAuthenticatedUser();
        }

        public MyTripsFragment()
        {
            // A retained fragment instance survives configuration changes such as rotation, so its
            // fields, including the cached user, are kept.
            RetainInstance = true;
        }

        protected BaseActivity ParentContext { get; set; }

        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());

        public ITripProvider TripProvider => _tripProvider ?? (_tripProvider = Unity.Container.Resolve<ITripProvider>());

        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, 
            Android.OS.Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.my_trips_list, container, false);

            _pulMyTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulMyTrips);
            _pulNoTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulNoTrips);
            _txtNoTrips = view.FindViewById<TextView>(Resource.Id.txtNoTrips);
            _lstMyTrips = _pulMyTrips.FindViewById<StickyListHeadersListView>(Resource.Id.lstMyTrips);

            SetupUi();
            // The first load is not forced, so SharedUi decides whether fresh server data is
            // needed; the spinner is shown and the loader flag is off.
            RefreshMyTrips(false, true, false);

            return view;
            
        }

        public override void OnResume()
        {
            base.OnResume();

            // Coming back from the background forces a server refresh so the trip list is current.
            if (!_wasInBackground) return;
            RefreshMyTrips(true, true, false);
            _wasInBackground = false;

        }

        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        /// <summary>
        /// Starts the spinners unless both layouts are already refreshing, then requests trips
        /// covering Time.HoursInMonth hours back from the current UTC time, passing whether
        /// internet access is available.
        /// </summary>
        public void RefreshMyTrips(bool forceRefresh, bool showSpinner, bool showLoader)
        {
            // show result so that the pull down refresh stays showing
            if (showSpinner && (!_pulMyTrips.Refreshing || !_pulNoTrips.Refreshing))
            {
                _pulMyTrips.Refreshing = true;
                _pulNoTrips.Refreshing = true;
            }
            // While loading, the list layout is shown whatever the previous result was, so its
            // refresh spinner can be seen.
            RenderResult(true, false);

            // get the driver Id
            var user = _user ?? UserProvider.GetAuthenticatedUser();
            // A user without a driver id gets an information message and no request is made.
            if (!user.DriverId.HasValue)
            {
                PlatformUi.ShowInformation(ParentContext, "You don't appear to be a driver", "Error");
                return;
            }
            
            // we need to refresh the trips from the server
            SharedUi.LoadDriverTrips(ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                user.DriverId.Value,
                DateTime.UtcNow.AddHours(-Time.HoursInMonth), DateTime.UtcNow,
                forceRefresh, RefreshDriverTrips_onError, RefreshDriverTrips_onLoaded
            );
        }

        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// The optional parameter travels in the intent as the "SerializedParameter" extra; the
        /// transition animations are applied after StartActivity, defaulting to fade in and fade
        /// out.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.fade_in,
            int exitAnimation = Resource.Animation.fade_out)
        {
            var intent = new Intent(ParentContext, activity);

            if (parameter != null)
                intent.PutExtra("SerializedParameter", parameter);

            StartActivity(intent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        private void SetupUi()
        {
            // When the fragment was built by the parameterless constructor, the current activity
            // is used as the parent; the casts below require it to be a LandingPageActivity.
            if (ParentContext is null)
                ParentContext = (BaseActivity)Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;

            // Override the children count to fit the context of the current screen
            // Here it is used to show the number of trips assigned to the driver
            ((LandingPageActivity) ParentContext).ToolbarTitle = "My Trips";
            ((LandingPageActivity) ParentContext).ToolbarCount = null;
            // A pull on either layout forces a server refresh with the spinner shown.
            _pulMyTrips.Refresh += (sender, args) =>
            {
                RefreshMyTrips(true, true, false);
            };
            _pulNoTrips.Refresh += (sender, args) =>
            {
                RefreshMyTrips(true, true, false);
            };

            // Only users who can manage trips get a tap handler; for everyone else the list cannot
            // be clicked.
            if (UserProvider.CanManageTrips())
                _lstMyTrips.ItemClick += lstMyTrips_ItemClick;
                
        }

        private void lstMyTrips_ItemClick(Object sender, AdapterView.ItemClickEventArgs e)
        {
            // The clicked position indexes the adapter; if no trip comes back, the user is asked
            // to select again and closing the message reloads the list.
            var selectedTrip = ((TripsListAdapter)_lstMyTrips.Adapter).ElementAt(e.Position);

            if (selectedTrip is null)
            {
                PlatformUi.ShowInformation(ParentContext, "Please select the trip again", "Unable to load trip", () =>
                {
                    RefreshMyTrips(true, true, false);
                });
                return;
            }

            // The trip is stored as the target before its points are requested, so it is already
            // set when the loaded callback navigates.
            TripProvider.SetTargetTrip(selectedTrip);
            SharedUi.LoadTripPoints(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                selectedTrip.TripId, 1500,
                LoadTripPoints_onError, LoadTripPoints_onLoaded, null, true);
        }

        private void LoadTripPoints_onError(Exception ex)
        {
            // A failed points load is passed to the parent activity, which logs the exception and
            // signs the user out.
            LogExceptionAndSignOut(ex);
        }

        protected virtual void LoadTripPoints_onLoaded(double[][] tripPoints)
        {
            PlatformUi.HideLoader();

            Analytics.TrackEvent("Navigate to manage trip from driver trips");
            
            // The points are sent as a JSON array of arrays; for example, one point {1.5, 2.5}
            // becomes "[[1.5,2.5]]".
            NavigateTo(typeof(ManageTripActivity),
                JsonConvert.SerializeObject(tripPoints));
        }

        private void RefreshDriverTrips_onError(Exception ex) 
        {
            // The spinners are stopped after the sign-out call so neither layout stays in the
            // refreshing state.
            LogExceptionAndSignOut(ex);
            _pulMyTrips.Refreshing = false;
            _pulNoTrips.Refreshing = false;
        }

        protected virtual void RefreshDriverTrips_onLoaded(List<Trip> driverTrips)
        {
            PlatformUi.HideLoader();
            // A count of zero switches to the empty-state layout; any other count keeps the list
            // layout.
            RenderResult(driverTrips.Count != 0, false);


            // Override the children count to fit the context of the current screen
            // Here it is used to show the number of trips assigned to the driver
            ((LandingPageActivity) ParentContext).ToolbarCount = driverTrips.Count;

            // we need to order driver trips by start time, newest first.
            driverTrips = driverTrips.OrderByDescending(t => t.StartTimeUtc).ToList();
            _pulMyTrips.Refreshing = false;
            _pulNoTrips.Refreshing = false;

            // create a new adapter if this is our first time loading/initializing the list
            if (_lstMyTrips.Adapter is null)
                _lstMyTrips.Adapter = new TripsListAdapter(ParentContext, driverTrips, true);
            // Or update the existing adapter
            else
                ((TripsListAdapter)_lstMyTrips.Adapter).Refresh(driverTrips);
        }

        /// <summary>
        /// Handles the rendering of the fragment based on whether there are any trips
        /// </summary>
        /// <param name="refresh"> refresh </param>
        /// <param name="isInitialLoad"> isLoaded </param>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            // A true refresh shows the list layout and hides the empty layout; false does the
            // reverse.
            if (refresh) // show result
            {
                _pulMyTrips.Visibility = ViewStates.Visible;
                _pulNoTrips.Visibility = ViewStates.Gone;
            }
            else 
            {
                _pulMyTrips.Visibility = ViewStates.Gone;
                _pulNoTrips.Visibility = ViewStates.Visible;
            }

            // The no-trips text is hidden only when isInitialLoad is true.
            _txtNoTrips.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }

    }
}
