using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using StickyListHeaders;
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// Shows one asset's trips from the last month. Two pull-to-refresh layouts swap places, one
    /// holding the list and one holding the no-trips text, and only one is visible at a time.
    /// </summary>
    public class AssetTripsFragment : Fragment
    {
        #region Classes & Controls

        /// <summary>
        ///     Shared Ui
        /// </summary>
        private ISharedUi _sharedUi;

        /// <summary>
        ///     Platform UI handler
        /// </summary>
        private IPlatformUi _platformUi;

        /// <summary>
        ///     Trip provider
        /// </summary>
        private ITripProvider _tripProvider;

        /// <summary>
        ///     User provider
        /// </summary>
        private IUserProvider _userProvider;

        /// <summary>
        ///     Organisation provider
        /// </summary>
        private IOrganisationProvider _organisationProvider;

        /// <summary>
        ///     Pull to refresh control for asset trips
        /// </summary>
        private SwipeRefreshLayout _pulAssetTrips;

        /// <summary>
        ///     Pull to refresh control for asset no trips
        /// </summary>
        private SwipeRefreshLayout _pulAssetNoTrips;

        /// <summary>
        ///     No trips control
        /// </summary>
        private TextView _txtNoTrips;

        /// <summary>
        ///     Asset trips list
        /// </summary>
        private StickyListHeadersListView _lstAssetTrips;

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
        ///     Getter for trip provider
        /// </summary>
        public ITripProvider TripProvider => _tripProvider ?? (_tripProvider = Unity.Container.Resolve<ITripProvider>());

        /// <summary>
        ///     Getter for user provider
        /// </summary>
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        /// <summary>
        ///     Organisation provider
        /// </summary>
        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Unity.Container.Resolve<IOrganisationProvider>());

        /// <summary>
        ///     Asset associated with this fragment
        /// </summary>
        private readonly Asset _asset;

        /// <summary>
        ///     Wraps Android OnPause state
        /// </summary>
        private bool _wasInBackground;

        #endregion

        #region Constructors

        /// <summary>
        ///     Constructor used for generating this fragment
        /// </summary>
        /// <param name="parentContext"></param>
        /// <param name="asset"></param>
        public AssetTripsFragment(BaseActivity parentContext, Asset asset) :this()
        {
            // The activity stored here is replaced in SetupUi by the fragment's own activity
            // whenever one is attached.
            ParentContext = parentContext;
            // The asset is only assigned here. It is what RefreshAssetTrips checks for null before
            // loading.
            _asset = asset;
        }

        /// <summary>
        ///     Public constructor used for
        ///     instantiating fragments when
        ///     configuration changes
        /// </summary>
        public AssetTripsFragment()
        {
            // Keeps this instance across configuration changes, so the asset set by the other
            // constructor survives. A fragment built only through this constructor has a null
            // asset, so refreshing shows an error and navigates back.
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
            var v = inflater.Inflate(Resource.Layout.FragmentAssetTrips, container, false);

            //Inflate UI components
            _pulAssetTrips = v.FindViewById<SwipeRefreshLayout>(Resource.Id.pulAssetTrips);
            _pulAssetNoTrips = v.FindViewById<SwipeRefreshLayout>(Resource.Id.pulAssetNoTrips);
            _txtNoTrips = v.FindViewById<TextView>(Resource.Id.txtNoTrips);
            // The list is looked up inside the trips layout, so it must be a descendant of that
            // layout and not of the root view.
            _lstAssetTrips = _pulAssetTrips.FindViewById<StickyListHeadersListView>(Resource.Id.lstAssetTrips);

            //Setup UI components
            SetupUi();

            //Load asset trips
            RefreshAssetTrips(false, false);

            //Toggle rendering frame
            RenderResult(false, true);

            return v;
        }

        /// <summary>
        ///     Callback that fires when fragment resumes
        /// </summary>
        public override void OnResume()
        {
            // The first resume after OnCreateView does not reload, because the flag is still false
            // and the load has already started there.
            base.OnResume();

            //Check whether user was in background
            if (!_wasInBackground) return;

            //Update view
            RefreshAssetTrips(true, false);
            // Resetting the flag means that only the next pause triggers another forced reload.
            _wasInBackground = false;
        }

        /// <summary>
        ///     Callback that fires when fragment pauses
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
            // Marks that the next OnResume comes back from a pause and must force a refresh.
            _wasInBackground = true;
        }

        #endregion

        #region Classes (Helpers)

        /// <summary>
        ///     Refresh asset trips
        /// </summary>
        /// <param name="forceRefresh"></param>
        /// <param name="showLoader"></param>
        public void RefreshAssetTrips(bool forceRefresh, bool showLoader)
        {
            if (forceRefresh)
            {
                // If either layout is not yet refreshing, both are set to refreshing. This keeps
                // the two spinners in step whichever layout is showing, and both are cleared
                // together on load or error.
                if (!_pulAssetTrips.Refreshing || !_pulAssetNoTrips.Refreshing)
                {
                    _pulAssetTrips.Refreshing = true;
                    _pulAssetNoTrips.Refreshing = true;
                }
            }

            //Render result frame (data)
            RenderResult(true, false);

            //Check if asset is valid
            if (_asset == null)
            {
                //Stop ui action
                PlatformUi.ShowInformation(ParentContext, "Unable to retrieve selected asset", "Error",
                    () =>
                    {
                        //Navigate back in the stack
                        ParentContext.OnBackPressed();
                    });

                //End of method
                return;
            }

            //Check if device is connected
            var isConnected = Connectivity.NetworkAccess == NetworkAccess.Internet;

            //Retrieve trips for asset
            SharedUi.LoadAssetTrips(
                ParentContext, 
                isConnected,
                _asset.Id,
                DateTime.UtcNow.AddHours(-Time.HoursInMonth), 
                DateTime.UtcNow, 
                forceRefresh,
                RefreshAssetTrips_onError,
                RefreshAssetTrips_onLoaded);
        }

        #endregion

        #region Declarations

        /// <summary>
        ///     Log an error and signout the current user
        /// </summary>
        /// <param name="ex"></param>
        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(
                ex);
        }

        /// <summary>
        /// Navigate to activity/dashboard
        /// </summary>
        /// <param name="activity"></param>
        /// <param name="parameter"></param>
        /// <param name="enterAnimation"></param>
        /// <param name="exitAnimation"></param>
        protected void NavigateTo(
            Type activity,
            string parameter = null, 
            int enterAnimation = 2130771996,
            int exitAnimation = 2130771998)
        {
            //Instantiate intent object
            var intent = new Intent(ParentContext, activity);

            //Check if parameter is supplied
            if (parameter != null)
                intent.PutExtra("SerializedParameter", parameter);

            //Fire intent
            StartActivity(intent);
            // The transition must be set right after StartActivity to apply to that launch. The
            // default animation values are resource ids used as they stand.
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        ///     Setup app UI controls
        /// </summary>
        private void SetupUi()
        {
            //Retrieve current activity
            ParentContext = (BaseActivity)Activity ?? (BaseActivity)CrossCurrentActivity.Current.Activity;

            //Clear toolbar count (if set by previous activity)
            ((AssetTripsActivity)ParentContext).ToolbarCount = null;

            //Register event handler for refreshing
            _pulAssetTrips.Refresh += (sender, args) =>
            {
                // Both layouts start the same forced refresh, so pulling works whether trips are
                // shown or not.
                RefreshAssetTrips(true, false);
            };

            //Register event handler for refreshing
            _pulAssetNoTrips.Refresh += (sender, args) =>
            {
                RefreshAssetTrips(true, false);
            };

            //Check user is permitted to view trips
            if (UserProvider.CanManageTrips())
            {
                //Register click handler for trip items
                _lstAssetTrips.ItemClick += lstAssetTrips_ItemClick;
            }
        }

        #endregion

        #region Event Handlers

        /// <summary>
        ///     Register event handler for item being clicked
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lstAssetTrips_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            //Retrieve selected trip
            var trip = ((TripsListAdapter)_lstAssetTrips.Adapter).ElementAt(e.Position);

            //Check status of trip
            if (trip == null)
            {
                //Stop ui action
                PlatformUi.ShowInformation(ParentContext, "Please select the trip again", "Unable to load trip",
                    () =>
                    {
                        //Reload asset trips
                        RefreshAssetTrips(true, false);
                    });
                // The trip is neither stored nor opened. The forced reload only starts once the
                // message is dismissed.
                return;
            }

            //Persist selected trip
            TripProvider.SetTargetTrip(trip);

            //Check if device is connected
            var isConnected = Connectivity.NetworkAccess == NetworkAccess.Internet;

            //Load trip points
            SharedUi.LoadTripPoints(
                ParentContext, 
                isConnected,
                trip.TripId,
                1500, 
                LoadTripPoints_onError,
                LoadTripPoints_onLoaded);
        }

        /// <summary>
        ///     Triggers when an error occurs while trip points for selected trip
        /// </summary>
        /// <param name="ex"></param>
        private void LoadTripPoints_onError(Exception ex)
        {
            //Call helper method
            LogExceptionAndSignOut(
                ex);
        }

        /// <summary>
        ///     Callback fired when trip points for selected trip have been retrieved
        /// </summary>
        /// <param name="tripPoints"></param>
        protected virtual void LoadTripPoints_onLoaded(double[][] tripPoints)
        {
            //Hide loader
            PlatformUi.HideLoader();

            //Track event
            Analytics.TrackEvent("Navigate to manage trip from asset trips");

            //Navigate to manage trip
            NavigateTo(
                typeof(ManageTripActivity), 
                JsonConvert.SerializeObject(tripPoints));
        }

        /// <summary>
        ///     Triggers when an error occurs while retrieving asset trips
        /// </summary>
        /// <param name="ex"></param>
        private void RefreshAssetTrips_onError(Exception ex)
        {
            //Send exception to parent fragment
            LogExceptionAndSignOut(ex);

            //Hide pull to refresh indicator
            _pulAssetTrips.Refreshing = false;
            // Both spinners are cleared because either layout may be the one showing when the load
            // fails.
            _pulAssetNoTrips.Refreshing = false;
        }

        /// <summary>
        ///     Callback fired when the asset trips have been refreshed
        /// </summary>
        /// <param name="assetTrips"></param>
        protected virtual void RefreshAssetTrips_onLoaded(List<Trip> assetTrips)
        {
            //Hide loader
            PlatformUi.HideLoader();

            // An empty list shows the no-trips layout with its text visible. A null list would
            // throw here, before the spinners are cleared.
            RenderResult(assetTrips.Count > 0, false);

            //Update toolbar count
            ((AssetTripsActivity)ParentContext).ToolbarCount = assetTrips.Count;

            //Sort trips
            assetTrips = assetTrips.OrderByDescending(t => t.StartTimeUtc).ToList();

            //Hide pull to refresh
            _pulAssetTrips.Refreshing = false;
            // The toolbar count is set before sorting. Sorting newest first does not change the
            // count and only affects the order given to the adapter.
            _pulAssetNoTrips.Refreshing = false;

            //Check if there is a pending trip notification
            var notification = NotificationManager.GetPendingNotificationByType(PushNotificationTypes.TripStart);
            // The pending notification is handled on every successful load, before the adapter is
            // filled. The called method fetches the notification again and checks it itself.
            if (notification != null)
            {
                //Handle pending trip notification
                CheckPendingTripNotification();
            }

            //Check if the adapter is null
            if (_lstAssetTrips.Adapter == null)
            {
                //Map data to the view
                _lstAssetTrips.Adapter = new TripsListAdapter(ParentContext, assetTrips, false);
            }
            else
            {
                //Refresh adapter
                ((TripsListAdapter)_lstAssetTrips.Adapter).Refresh(assetTrips);
            }
        }

        /// <summary>
        ///     Check if there is a pending trip notification set
        ///     which should be jumped to after asset trips are loaded
        /// </summary>
        private void CheckPendingTripNotification()
        {
            //Retrieve possible notification
            var notification = NotificationManager.GetPendingNotificationByType(PushNotificationTypes.TripStart);
            // Nothing is pending, so the trips list simply stays on screen.
            if (notification == null) return;

            //Check if the push notification is from a different server
            if (!SharedUi.Api.Code.Equals(notification.ServerCode))
            {
                //Navigate back within the app, to replace previous selected server or load dashboard
                switch (Parser.GetAppNameFromPackage(ParentContext.PackageName))
                {
                    // For these app names the notification is left pending and the screen backs
                    // out, so an earlier screen can switch server and handle it.
                    case MobileAppNames.Belderix_6:
                    case MobileAppNames.Lordalio_Belderix:
                        ParentContext.OnBackPressed();
                        break;
                    // For other apps the server cannot be switched from here. The notification is
                    // cleared so the error does not come back on every refresh.
                    default:
                        PlatformUi.ShowInformation(ParentContext, "Unable to load trip", "Error");
                        //Clear pending notification
                        NotificationManager.ClearPendingNotificationByType(PushNotificationTypes.TripStart);
                        break;
                }
                // The org check below only runs for notifications from the current server.
                return;
            }

            //---------------------------
            //Check if org has changed
            //---------------------------
            //Check the current organisation to see if it the notification belongs to the same org
            var org = OrganisationProvider.GetCurrentOrganisation();
            // If the org differs, the notification stays pending and the screen backs out, so an
            // earlier screen can select that org. A null current org would throw here.
            if (notification.OrganisationId != org.Id)
            {
                //Navigate back within the app, to replace previous selected org
                ParentContext.OnBackPressed();
                return;
            }

            //Handle notification
            HandlePendingTripNotification(notification);
        }

        /// <summary>
        ///     Handle off-app push notification
        /// </summary>
        /// <param name="notification"></param>
        private void HandlePendingTripNotification(Notification notification)
        {
            //Permission to view trips and check out trips
            if (!UserProvider.CanManageTrips())
            {
                // The notification is cleared even when permission is missing. Otherwise every
                // later load would show this message again.
                PlatformUi.ShowInformation(ParentContext, "Insufficient permissions to view trip", "Error");
                //Clear pending notification
                NotificationManager.ClearPendingNotificationByType(PushNotificationTypes.TripStart);
                return;
            }

            //Clear pending trip notification
            NotificationManager.ClearPendingNotificationByType(PushNotificationTypes.TripStart);

            //Find/Retrieve the trip for the asset
            var trip = TripProvider.LoadForAsset(notification.AssetId.GetValueOrDefault(), DateTime.UtcNow.AddHours(-Time.HoursInMonth), DateTime.UtcNow)
                .FirstOrDefault(t => t.TripId == notification.TripId.GetValueOrDefault());

            // The trip is looked up only in the same one-month window the list loads. A missing
            // AssetId or TripId becomes 0 through GetValueOrDefault.
            if (trip != null)
            {
                //Persist the selected trip
                TripProvider.SetTargetTrip(trip);

                //Check if device is connected
                var isConnected = Connectivity.NetworkAccess == NetworkAccess.Internet;

                //Load trip points
                SharedUi.LoadTripPoints(
                    ParentContext,
                    isConnected,
                    notification.TripId.GetValueOrDefault(),
                    1500,
                    LoadTripPoints_onError,
                    LoadTripPoints_onLoaded);
                // The loaded points lead to the manage trip screen, just as a tapped list item
                // does.
                return;
            }
            // The notification was already cleared before the lookup, so a trip that is not found
            // is reported once and not retried.
            PlatformUi.ShowInformation(ParentContext, "Unable to load trip", "Error");
        }


        /// <summary>
        ///     Toggle result frame (rendered when data is present vs no data is present)
        /// </summary>
        /// <param name="refresh"></param>
        /// <param name="isInitialLoad"></param>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            //Check if refresh is true
            if (refresh)
            {
                //Toggle item visibility
                _pulAssetTrips.Visibility = ViewStates.Visible;
                // Exactly one of the two layouts is visible after this method. The text visibility
                // is set separately below.
                _pulAssetNoTrips.Visibility = ViewStates.Gone;
            }
            else
            {
                //Toggle item visibility
                _pulAssetTrips.Visibility = ViewStates.Gone;
                // On the initial load this shows the empty layout with its text hidden, so "no
                // trips" does not flash up before any data arrives.
                _pulAssetNoTrips.Visibility = ViewStates.Visible;
            }

            //Hide title for initial load
            _txtNoTrips.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }
        #endregion

        #endregion
    }
}
