/*
 * Shows the trips recorded for one asset over a configurable number of past days. The trips appear
 * in a sticky-header list that swaps with an empty-state pull-to-refresh panel. Loading goes
 * through SharedUi.LoadAssetTrips, whose success callback sorts trips newest first, sets the host
 * activity's toolbar count and fills or refreshes the list adapter. When the user may manage
 * trips, tapping a trip stores it as the target trip, loads its points and opens
 * ManageTripActivity with the points serialized as JSON. After each load, a pending movement-trip
 * notification whose server and organisation match is resolved to a trip among its asset's trips
 * of the last day and opened the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using StickyListHeaders;
using Unity;
using Xamarin.Essentials;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using Debug = System.Diagnostics.Debug;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// Asset trips fragment
    /// </summary>
    /// <seealso cref="Fragment" />
    public class AssetTripsFragment : Fragment
    {
        /// <summary>
        /// These service fields start null and are filled from the Unity container on first access
        /// by the matching properties, then reused.
        /// </summary>
        private DrataNix.Mobile.Ui.ISharedUi _sharedUi;
        private DrataNix.Mobile.Ui.IPlatformUi _platformUi;
        private ILogger _logger;
        private ISettingProvider _settingProvider;
        private ITripProvider _tripProvider;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;
        /// <summary>
        /// One panel wraps the trip list and the other the empty state; RenderResult makes exactly
        /// one of them visible.
        /// </summary>
        private SwipeRefreshLayout _pulAssetTrips;
        private SwipeRefreshLayout _pulAssetNoTrips;
        private TextView _txtNoTrips;
        private StickyListHeadersListView _lstAssetTrips;
        /// <summary>
        /// Only the two-argument constructor sets this; after the parameterless constructor it
        /// stays null, and RefreshAssetTrips then shows an error and goes back.
        /// </summary>
        private readonly Asset _asset;
        /// <summary>
        /// Set by OnPause and cleared by OnResume, so a forced reload happens only when returning
        /// from a pause, not on first display.
        /// </summary>
        private bool _wasInBackground;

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
        /// Gets the logger.
        /// </summary>
        /// <value>
        /// The logger.
        /// </value>
        public ILogger Logger => _logger ?? (_logger = Infrastructure.Unity.Container.Resolve<ILogger>());

        /// <summary>
        /// Gets the setting provider.
        /// </summary>
        /// <value>
        /// The setting provider.
        /// </value>
        public ISettingProvider SettingProvider => _settingProvider ?? (_settingProvider = Infrastructure.Unity.Container.Resolve<ISettingProvider>());

        /// <summary>
        /// Gets the trip provider.
        /// </summary>
        /// <value>
        /// The trip provider.
        /// </value>
        public ITripProvider TripProvider => _tripProvider ?? (_tripProvider = Infrastructure.Unity.Container.Resolve<ITripProvider>());

        /// <summary>
        /// Gets the user provider.
        /// </summary>
        /// <value>
        /// The user provider.
        /// </value>
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        /// <summary>
        /// Gets the organisation provider.
        /// </summary>
        /// <value>
        /// The organisation provider.
        /// </value>
        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        /// <summary>
        /// Initializes a new instance of the <see cref="AssetTripsFragment"/> class.
        /// </summary>
        public AssetTripsFragment(BaseActivity parentContext, Asset asset)
            : this()
        {
            // SetupUi may later replace this with the activity the fragment is attached to.
            ParentContext = parentContext;
            _asset = asset;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="AssetTripsFragment"/> class.
        /// </summary>
        public AssetTripsFragment()
        {
            // Retaining the instance keeps this object, and so the asset passed to the
            // constructor, when the activity is re-created.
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
            View view = inflater.Inflate(Resource.Layout.fragment_asset_trips, container, false);

            // The views must be looked up before SetupUi and RefreshAssetTrips run, since both use
            // these fields directly.
            _pulAssetTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulAssetTrips);
            _pulAssetNoTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulAssetNoTrips);
            _txtNoTrips = view.FindViewById<TextView>(Resource.Id.txtNoTrips);

            // The list is found inside the trips panel, not the root view.
            _lstAssetTrips = _pulAssetTrips.FindViewById<StickyListHeadersListView>(Resource.Id.lstAssetTrips);

            // SetupUi wires handlers and fixes ParentContext, RefreshAssetTrips starts the load,
            // and the final RenderResult(false, true) shows the empty-state panel with its text
            // hidden until RefreshAssetTrips_onLoaded chooses a panel.
            SetupUi();
            RefreshAssetTrips(false, false);
            RenderResult(false, true);

            return view;
        }

        /// <summary>
        /// Called when [resume].
        /// </summary>
        public override void OnResume()
        {
            base.OnResume();

            // On the first resume after creation the flag is still false, so OnCreateView's load
            // is not repeated.
            if (!_wasInBackground)
            {
                return;
            }

            // Passing forceRefresh true also turns on both refresh spinners.
            RefreshAssetTrips(true, false);
            _wasInBackground = false;
        }

        /// <summary>
        /// Called when [pause].
        /// </summary>
        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        /// <summary>
        /// Refreshes the asset trips.
        /// </summary>
        /// <param name="forceRefresh">if set to <c>true</c> [force refresh].</param>
        /// <param name="showLoader">if set to <c>true</c> [show loader].</param>
        public void RefreshAssetTrips(bool forceRefresh, bool showLoader)
        {
            if (forceRefresh)
            {
                // The condition holds unless both panels are already refreshing; both are set so
                // that whichever panel is visible shows the spinner.
                if (!_pulAssetTrips.Refreshing || !_pulAssetNoTrips.Refreshing)
                {
                    _pulAssetTrips.Refreshing = true;
                    _pulAssetNoTrips.Refreshing = true;
                }
            }

            // With defaults this shows the list panel and the no-trips text before any result is
            // known.
            RenderResult();

            // Without an asset no load starts; the dialog's callback navigates back.
            if (_asset == null)
            {
                PlatformUi.ShowInformation((BaseActivity)ParentContext, "Unable to retrieve selected asset", "Error", () => { ParentContext.OnBackPressed(); });
                return;
            }

            // Example: a period of 7 gives a window from UtcNow minus 7 days to UtcNow.
            int historyPeriod = SettingProvider.GetDefaultTripHistoryPeriod();
            // The second argument reports whether internet access is available;
            // RefreshAssetTrips_onLoaded or RefreshAssetTrips_onError receives the result and
            // clears the spinners.
            SharedUi.LoadAssetTrips((BaseActivity)ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, DateTime.UtcNow.AddDays(-historyPeriod), DateTime.UtcNow, forceRefresh, RefreshAssetTrips_onError, RefreshAssetTrips_onLoaded, null, showLoader: false);
        }

        /// <summary>
        /// Navigates to.
        /// </summary>
        /// <param name="activity">The activity.</param>
        /// <param name="parameter">The parameter.</param>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_left_in, int exitAnimation = Resource.Animation.slide_right_out)
        {
            // A null parameter sends no extra; otherwise the string is passed under
            // "SerializedParameter".
            var intent = new Intent(ParentContext, activity);

            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }

            StartActivity(intent);
            // Replaces the default transition of the activity just started with the given enter
            // and exit animations.
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        private void SetupUi()
        {
            // Prefers the attached Activity; CrossCurrentActivity is used only when no activity is
            // attached and ParentContext is null. The host must then be an AssetTripsActivity, or
            // the cast below throws.
            if (Activity != null || ParentContext == null)
            {
                ParentContext = (BaseActivity)(Activity ?? CrossCurrentActivity.Current.Activity);
            }

            ((AssetTripsActivity)ParentContext).ToolbarCount = null;

            // Both panels trigger the same forced reload without a loader.
            _pulAssetTrips.Refresh += (sender, args) => RefreshAssetTrips(true, false);
            _pulAssetNoTrips.Refresh += (sender, args) => RefreshAssetTrips(true, false);
            // Trips are clickable only for users who can manage trips.
            if (UserProvider.CanManageTrips())
            {
                _lstAssetTrips.ItemClick += lstAssetTrips_ItemClick;
            }
        }

        private void lstAssetTrips_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // A null trip at the tapped position shows a dialog whose callback forces a reload.
            Trip trip = ((TripsListAdapter)_lstAssetTrips.Adapter).ElementAt(e.Position);

            if (trip == null)
            {
                PlatformUi.ShowInformation((BaseActivity)ParentContext, "Please select the trip again", "Unable to load trip", () => { RefreshAssetTrips(true, false); });
                return;
            }
            
            // The target trip is set before its points are loaded; the notification path uses the
            // same order.
            TripProvider.SetTargetTrip(trip);
            SharedUi.LoadTripPoints((BaseActivity)ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, trip.TripId, LoadTripPoints_onError, LoadTripPoints_onLoaded, showLoader: true);
        }

        private void LoadTripPoints_onError(Exception ex)
        {
            // Hides the loader that LoadTripPoints showed; on error no navigation happens.
            PlatformUi.HideLoader();
            ParentContext.LogExceptionAndContinue(ex);
        }

        /// <summary>
        /// Handles LoadTripPoints_onLoaded event
        /// </summary>
        /// <param name="pointsAndTruncationState">The trip points and whether they were truncated.</param>
        protected virtual void LoadTripPoints_onLoaded(KeyValuePair<double[][], bool> pointsAndTruncationState)
        {
            PlatformUi.HideLoader();
            Logger.LogEvent("AssetTripFrag: Navigate to manage trip from asset trips");
            // The pair holds the point arrays as key and the truncation flag as value, serialized
            // to JSON for the next activity.
            NavigateTo(typeof(ManageTripActivity), JsonConvert.SerializeObject(pointsAndTruncationState));
        }

        private void RefreshAssetTrips_onError(Exception ex)
        {
            // Only stops the spinners; the visible panel stays as it was.
            ParentContext.LogExceptionAndContinue(ex);
            _pulAssetTrips.Refreshing = false;
            _pulAssetNoTrips.Refreshing = false;
        }

        /// <summary>
        /// Handles RefreshAssetTrips_onLoaded event
        /// </summary>
        /// <param name="assetTrips">The asset trips.</param>
        protected virtual void RefreshAssetTrips_onLoaded(List<Trip> assetTrips)
        {
            PlatformUi.HideLoader();
            // The flag means "has trips": for example, 0 trips gives RenderResult(false), showing
            // the empty panel with its text visible.
            RenderResult(assetTrips.Count != 0);

            ((AssetTripsActivity)ParentContext).ToolbarCount = assetTrips.Count;

            // Trips are sorted newest StartTimeUtc first after the count is set; sorting does not
            // change the count.
            assetTrips = assetTrips.OrderByDescending(t => t.StartTimeUtc).ToList();

            _pulAssetTrips.Refreshing = false;
            _pulAssetNoTrips.Refreshing = false;

            // The check runs after every load, forced refreshes included.
            if (NotificationManager.GetPendingNotificationByType(PushNotificationTypes.MovementTrip) != null)
            {
                CheckPendingTripNotification();
            }

            // The first load creates the adapter; later loads refresh the existing one so the list
            // keeps the same adapter instance.
            if (_lstAssetTrips.Adapter == null)
            {
                _lstAssetTrips.Adapter = new TripsListAdapter(ParentContext, assetTrips, false);
                return;
            }
            
            ((TripsListAdapter)_lstAssetTrips.Adapter).Refresh(assetTrips);
        }

        private void CheckPendingTripNotification()
        {
            // Fetched again, and the method returns if it is null.
            Notification notification = NotificationManager.GetPendingNotificationByType(PushNotificationTypes.MovementTrip);
            if (notification == null)
            {
                return;
            }

            // For a notification from another server, the DrataNix and Generic apps leave the
            // screen and keep it pending. Other apps show an error and clear it.
            if (!SharedUi.Api.Code.Equals(notification.ServerCode))
            {
                MobileAppNames appName = Parser.GetAppNameFromPackage(ParentContext.PackageName);

                if (appName == MobileAppNames.DrataNix || appName == MobileAppNames.Generic)
                {
                    ParentContext.OnBackPressed();
                    return;
                }
              
                PlatformUi.ShowInformation(ParentContext, "Unable to load trip", "Error");
                NotificationManager.ClearPendingNotificationByType(PushNotificationTypes.MovementTrip);
                return;
            }

            // A notification for another organisation also makes the screen go back while staying
            // pending.
            if (notification.OrganisationId != OrganisationProvider.GetCurrentOrganisation().Id)
            {
                ParentContext.OnBackPressed();
                return;
            }

            HandlePendingTripNotification(notification);
        }

        private void HandlePendingTripNotification(Notification notification)
        {
            // Both branches clear the notification, so it is handled at most once once permissions
            // are known.
            if (!UserProvider.CanManageTrips())
            {
                PlatformUi.ShowInformation(ParentContext, "Insufficient permissions to view trip", "Error");
                NotificationManager.ClearPendingNotificationByType(PushNotificationTypes.MovementTrip);
                return;
            }

            NotificationManager.ClearPendingNotificationByType(PushNotificationTypes.MovementTrip);
            // Loads trips for the notification's asset, not this fragment's, over the last
            // HoursInDay hours. A missing AssetId becomes 0, and the lambda carries the
            // notification into the success callback.
            SharedUi.LoadAssetTrips((BaseActivity)ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, notification.AssetId.GetValueOrDefault(), DateTime.UtcNow.AddHours(-DrataNix.Mobile.Common.Utilities.Time.HoursInDay), DateTime.UtcNow, showLoader: true, loadAssetTrips_onError: LoadNotificationTrip_onError, loadAssetTrips_onSuccess: (List<Trip> trips) => { LoadNotificationTrip_onLoaded(trips, notification); });
        }

        private void LoadNotificationTrip_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            ParentContext.LogExceptionAndContinue(ex);
        }

        private void LoadNotificationTrip_onLoaded(List<Trip> trips, Notification notification)
        {
            PlatformUi.HideLoader();

            // A missing TripId is compared as 0; if no trip matches, an error is shown, and the
            // notification stays cleared.
            Trip trip = trips.FirstOrDefault(t => t.TripId == notification.TripId.GetValueOrDefault());
            if (trip == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Unable to load trip", "Error");
                return;
            }

            TripProvider.SetTargetTrip(trip);
            // Uses the notification's TripId, which equals the matched trip's id by the search
            // above.
            SharedUi.LoadTripPoints((BaseActivity)ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, notification.TripId.GetValueOrDefault(), LoadTripPoints_onError, LoadTripPoints_onLoaded, showLoader: true);
        }

        private void RenderResult(bool refresh = true, bool isInitialLoad = false)
        {
            // True shows the trip list and false shows the empty-state panel.
            if (refresh)
            {
                _pulAssetTrips.Visibility = ViewStates.Visible;
                _pulAssetNoTrips.Visibility = ViewStates.Gone;
            }
            else
            {
                _pulAssetTrips.Visibility = ViewStates.Gone;
                _pulAssetNoTrips.Visibility = ViewStates.Visible;
            }

            // The no-trips text is hidden only for the initial load, before any result arrives.
            _txtNoTrips.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }
    }
}
