/*
 * Shows the trips recorded for one asset over the default trip-history period, newest first, with
 * pull-to-refresh and a separate empty-state layout. OnCreateView binds the views, SetupUi fixes
 * the host context and wires events, and RefreshAssetTrips asks SharedUi to load trips, with the
 * result arriving in RefreshAssetTrips_onLoaded or RefreshAssetTrips_onError. Tapping a trip, or a
 * pending end-of-trip notification found after a load, stores the target trip in TripProvider,
 * loads its points and opens ManageTripActivity with them serialised as JSON. OnPause and OnResume
 * share _wasInBackground so that trips reload only when the fragment comes back from the
 * background.
 */
using Android.OS;
using Android.Views;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using StickyListHeaders;
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Widget;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Android.Content;
using Plugin.CurrentActivity;
using Newtonsoft.Json;
using Unity;
using Asset = DrataNix.Mobile.Core.Model.Asset;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class AssetTripsFragment : Fragment
    {
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private ILogger _logger;
        private ISettingProvider _settingProvider;
        private ITripProvider _tripProvider;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;

        private SwipeRefreshLayout _pulAssetTrips;
        private SwipeRefreshLayout _pulAssetNoTrips;
        private TextView _txtNoTrips;
        private StickyListHeadersListView _lstAssetTrips;

        /// <summary>
        /// Set only by the two-argument constructor; when the parameterless constructor is used it
        /// stays null, and RefreshAssetTrips then shows an error and navigates back.
        /// </summary>
        private readonly Asset _asset;

        /// <summary>
        /// Set in OnPause and cleared in OnResume, so the first resume after OnCreateView does not
        /// start a second load.
        /// </summary>
        private bool _wasInBackground;

        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        /// Each service is resolved from the Unity container on first access and cached in its
        /// backing field.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public ILogger Logger => _logger ?? (_logger = Infrastructure.Unity.Container.Resolve<ILogger>());

        public ISettingProvider SettingProvider => _settingProvider ?? (_settingProvider = Infrastructure.Unity.Container.Resolve<ISettingProvider>());

        public ITripProvider TripProvider => _tripProvider ?? (_tripProvider = Infrastructure.Unity.Container.Resolve<ITripProvider>());

        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());

        public AssetTripsFragment(BaseActivity parentContext, Asset asset) : this()
        {
            ParentContext = parentContext;
            _asset = asset;
        }

        public AssetTripsFragment()
        {
            // A retained instance survives configuration changes, so _asset and ParentContext keep
            // their values while the views are rebuilt.
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_asset_trips, container, false);

            _pulAssetTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulAssetTrips);
            _pulAssetNoTrips = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulAssetNoTrips);
            _txtNoTrips = view.FindViewById<TextView>(Resource.Id.txtNoTrips);
            // The list is looked up inside the trips refresh layout, so hiding that layout hides
            // the list too.
            _lstAssetTrips = _pulAssetTrips.FindViewById<StickyListHeadersListView>(Resource.Id.listAssetTrips);

            // SetupUi must run before RefreshAssetTrips because it sets ParentContext, which the
            // load and its error dialog use.
            SetupUi();

            RefreshAssetTrips(false, false);
            // Replaces the layout that RefreshAssetTrips rendered with the empty-state layout,
            // with the "no trips" message hidden.
            RenderResult(false, true);

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            if (!_wasInBackground)
            {
                return;
            }

            RefreshAssetTrips(true, false);

            _wasInBackground = false;
        }

        public override void OnPause()
        {
            base.OnPause();

            _wasInBackground = true;
        }

        public void RefreshAssetTrips(bool forceRefresh, bool showLoader)
        {
            // When either spinner is idle, both are turned on together; RefreshAssetTrips_onLoaded
            // and RefreshAssetTrips_onError both turn them off again.
            if (forceRefresh)
            {
                if (!_pulAssetTrips.Refreshing || !_pulAssetNoTrips.Refreshing)
                {
                    _pulAssetTrips.Refreshing = true;
                    _pulAssetNoTrips.Refreshing = true;
                }
            }

            RenderResult(true, false);

            if (_asset == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Unable to retrieve selected asset", "Error", () => { ParentContext.OnBackPressed(); });
                return;
            }

            // The period is counted in days: for example, 30 requests trips from thirty days
            // before now, in UTC, up to now.
            var period = SettingProvider.GetDefaultTripHistoryPeriod();

            // The first flag tells SharedUi whether internet access is available, and forceRefresh
            // is passed through unchanged.
            SharedUi.LoadAssetTrips(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, DateTime.UtcNow.AddDays(-period), DateTime.UtcNow, forceRefresh, RefreshAssetTrips_onError, RefreshAssetTrips_onLoaded, null, false);
        }

        /// <summary>
        /// The optional parameter travels as the "SerializedParameter" extra; the transition
        /// override is applied after StartActivity so that it affects this launch.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.fadein, int exitAnimation = Resource.Animation.fadeout)
        {
            var intent = new Intent(ParentContext, activity);

            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }

            StartActivity(intent);

            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        private void SetupUi()
        {
            // Uses the attached activity whenever there is one, and falls back to the current
            // activity only when ParentContext is missing; the cast fails if that activity is not
            // a BaseActivity.
            if (Activity != null || ParentContext == null)
            {
                // work around to set the context if null
                ParentContext = (BaseActivity)(Activity ?? Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity);
            }

            ((AssetTripsActivity)ParentContext).ToolbarCount = null;

            // Both refresh layouts force a reload, so the empty state can also be pulled to
            // refresh.
            _pulAssetTrips.Refresh += (sender, args) =>
            {
                RefreshAssetTrips(true, false);
            };

            _pulAssetNoTrips.Refresh += (sender, args) =>
            {
                RefreshAssetTrips(true, false);
            };

            // only allow opening trips if we have the permission
            if (UserProvider.CanManageTrips())
            {
                // Without the manage-trips permission no click handler is attached, so tapping a
                // trip does nothing.
                _lstAssetTrips.ItemClick += lstAssetTrips_ItemClick;
            }
        }

        private void lstAssetTrips_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // A null trip at the tapped position shows a message, and dismissing it forces a
            // reload of the list.
            var selectedTrip = ((TripsListAdapter)_lstAssetTrips.Adapter).ElementAt(e.Position);
            if (selectedTrip == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Please select the trip again", "Unable to load trip", () =>
                {
                    RefreshAssetTrips(true, false);
                });
                return;
            }

            // The trip is stored before its points are requested, and LoadTripPoints_onLoaded then
            // navigates.
            TripProvider.SetTargetTrip(selectedTrip);
            SharedUi.LoadTripPoints(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, selectedTrip.TripId, LoadTripPoints_onError, LoadTripPoints_onLoaded);
        }

        private void LoadTripPoints_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            ParentContext.LogExceptionAndContinue(ex);
        }

        /// <summary>
        /// The points array and the truncation flag are serialised together as one JSON pair and
        /// become the ManageTripActivity parameter.
        /// </summary>
        protected virtual void LoadTripPoints_onLoaded(KeyValuePair<double[][], bool> pointsAndTruncationState)
        {
            PlatformUi.HideLoader();
            Logger.LogEvent("AssetTripFrag: Navigate to manage trip from asset trips");
            NavigateTo(typeof(ManageTripActivity), JsonConvert.SerializeObject(pointsAndTruncationState));
        }

        /// <summary>
        /// Stops both spinners but leaves the current layout and adapter as they were.
        /// </summary>
        private void RefreshAssetTrips_onError(Exception ex)
        {
            ParentContext.LogExceptionAndContinue(ex);

            _pulAssetTrips.Refreshing = false;
            _pulAssetNoTrips.Refreshing = false;
        }

        /// <summary>
        /// A non-empty list shows the trips layout; an empty one shows the empty-state layout with
        /// its message visible. The toolbar count is the raw number of trips returned.
        /// </summary>
        protected virtual void RefreshAssetTrips_onLoaded(List<Trip> assetTrips)
        {
            PlatformUi.HideLoader();

            RenderResult(assetTrips.Count != 0, false);

            ((AssetTripsActivity)ParentContext).ToolbarCount = assetTrips.Count;

            // Sorted newest first by start time before being handed to the adapter.
            assetTrips = assetTrips.OrderByDescending(t => t.StartTimeUtc).ToList();

            _pulAssetTrips.Refreshing = false;
            _pulAssetNoTrips.Refreshing = false;

            // Every successful load checks for a pending end-of-trip notification, so one received
            // while the list was open is handled on the next load.
            if (NotificationManager.GetPendingNotificationByType(Api.Model.Enums.PushNotificationTypes.EndOfTrip) != null)
            {
                CheckPendingTripNotification();
            }

            // The adapter is created on the first load and updated in place on later loads.
            if (_lstAssetTrips.Adapter == null)
            {
                _lstAssetTrips.Adapter = new TripsListAdapter(ParentContext, assetTrips, false);
            }
            else
            {
                ((TripsListAdapter)_lstAssetTrips.Adapter).Refresh(assetTrips);
            }
        }

        /// <summary>
        /// Handles a pending notification only when its server code matches the current API code
        /// and its organisation matches the current one.
        /// </summary>
        private void CheckPendingTripNotification()
        {
            var notification = NotificationManager.GetPendingNotificationByType(Api.Model.Enums.PushNotificationTypes.EndOfTrip);
            if (notification == null)
            {
                return;
            }

            if (!SharedUi.Api.Code.Equals(notification.ServerCode))
            {
                switch (Parser.GetAppNameFromPackage(ParentContext.PackageName))
                {
                    // For these two app names the fragment navigates back and the notification
                    // stays pending; for other apps an error is shown and the notification is
                    // cleared.
                    case Api.Model.Enums.MobileAppNames.DrataNix:
                    case Api.Model.Enums.MobileAppNames.TripGuard:
                        {
                            ParentContext.OnBackPressed();
                            break;
                        }
                    default:
                        {
                            PlatformUi.ShowInformation(ParentContext, "Unable to load trip", "Error");
                            NotificationManager.ClearPendingNotificationByType(Api.Model.Enums.PushNotificationTypes.EndOfTrip);
                            break;
                        }
                }
                return;
            }

            // An organisation mismatch also navigates back without clearing the notification.
            if (notification.OrganisationId != OrganisationProvider.GetCurrentOrganisation().Id)
            {
                ParentContext.OnBackPressed();
                return;
            }

            HandlePendingTripNotification(notification);
        }

        /// <summary>
        /// Reloads the notified asset's trips for the last Time.HoursInDay hours and opens the one
        /// matching the notification's trip id.
        /// </summary>
        private void HandlePendingTripNotification(Notification notification)
        {
            if (!UserProvider.CanManageTrips())
            {
                PlatformUi.ShowInformation(ParentContext, "Insufficient permissions to view trip", "Error");
                NotificationManager.ClearPendingNotificationByType(Api.Model.Enums.PushNotificationTypes.EndOfTrip);
                return;
            }

            // Cleared before the load starts, so the notification is handled once even if the trip
            // cannot be found.
            NotificationManager.ClearPendingNotificationByType(Api.Model.Enums.PushNotificationTypes.EndOfTrip);

            // A missing asset id becomes 0 through GetValueOrDefault, and the lambda captures the
            // notification so the callback can match its trip.
            SharedUi.LoadAssetTrips(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, notification.AssetId.GetValueOrDefault(), DateTime.UtcNow.AddHours(-Time.HoursInDay), DateTime.UtcNow, false, LoadNotificationTrip_onError, trips =>
            {
                LoadNotificationTrip_onLoaded(trips, notification);
            }, null, true);
        }

        private void LoadNotificationTrip_onError(Exception ex)
        {
            PlatformUi.HideLoader();

            ParentContext.LogExceptionAndContinue(ex);
        }

        private void LoadNotificationTrip_onLoaded(List<Trip> trips, Notification notification)
        {
            PlatformUi.HideLoader();

            // A missing trip id becomes 0, which is then compared with each trip's TripId.
            var trip = trips.FirstOrDefault(t => t.TripId == notification.TripId.GetValueOrDefault());
            if (trip == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Unable to load trip", "Error");
                return;
            }

            TripProvider.SetTargetTrip(trip);
            SharedUi.LoadTripPoints(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, notification.TripId.GetValueOrDefault(), LoadTripPoints_onError, LoadTripPoints_onLoaded);
        }

        /// <summary>
        /// refresh chooses which layout is visible (true shows the trips list, false the empty
        /// state), and isInitialLoad hides the "no trips" text while the first load is pending.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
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

            _txtNoTrips.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }
    }
}
