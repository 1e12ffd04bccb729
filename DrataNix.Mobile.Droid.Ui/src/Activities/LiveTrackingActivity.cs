/*
 * Shows one asset live and lets the user command it. The asset arrives as JSON in the intent, and
 * ShowAsset fills the labels, a one-item searchable list and the command buttons. Once the map is
 * ready it also draws a single clustered marker. A timer started in OnResume and stopped in
 * OnPause reloads the asset every refresh period while the screen is visible. Each command goes
 * through SharedUi, sometimes after one or two option dialogs, and on completion the asset is
 * reloaded so the buttons reflect its new state. The radar screen is started for a result, and the
 * asset it returns is shown without moving the camera.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Com.Google.Maps.Android.Clustering;
using Newtonsoft.Json;
using StickyListHeaders;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;
using ClusterItem = DrataNix.Mobile.Droid.Ui.Infrastructure.ClusterItem;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using Button = Android.Widget.Button;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// The live view of the asset the asset list hands over, kept current at the selected asset refresh period,
    /// with the asset's remote commands (on the asset the provider loaded last: this one) and its radar.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LiveTrackingActivity : BaseActivity, IOnMapReadyCallback
    {
        /// <summary>
        /// Zoom level used for every camera move on this screen.
        /// </summary>
        private const float AssetZoom = 15;
        /// <summary>
        /// Identifies the radar's result in OnActivityResult.
        /// </summary>
        private const int RadarRequestCode = 1;

        /// <summary>
        /// The asset as last shown; command handlers and refreshes read its Id and state flags, so
        /// ShowAsset keeps it current.
        /// </summary>
        private AssetDetailed _asset;
        private GoogleMap _map;
        /// <summary>
        /// Created in OnMapReady; ShowAsset only reaches it after checking that the map exists.
        /// </summary>
        private ClusterManager _clusterManager;
        /// <summary>
        /// Exists only between OnResume and OnPause.
        /// </summary>
        private Timer _timerAsset;

        private TextView _txtToolbarTitle;
        private EditText _txtSearch;
        private StickyListHeadersListView _lstSearchResults;
        private TextView _txtAssetName;
        private TextView _txtAssetStatus;
        private TextView _txtAssetDriver;
        private TextView _txtAssetLocation;
        private TextView _txtLastUpdate;
        private Button _btnMovementAlert;
        private Button _btnRecoveryMode;
        private Button _btnImmobiliser;
        private Button _btnRadar;
        private Button _btnEditDetails;

        private TextView TxtToolbarTitle => _txtToolbarTitle ?? (_txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle));
        private EditText TxtSearch => _txtSearch ?? (_txtSearch = FindViewById<EditText>(Resource.Id.txtSearch));
        private StickyListHeadersListView LstSearchResults => _lstSearchResults ?? (_lstSearchResults = FindViewById<StickyListHeadersListView>(Resource.Id.lstSearchResults));
        private TextView TxtAssetName => _txtAssetName ?? (_txtAssetName = FindViewById<TextView>(Resource.Id.txtAssetName));
        private TextView TxtAssetStatus => _txtAssetStatus ?? (_txtAssetStatus = FindViewById<TextView>(Resource.Id.txtAssetStatus));
        private TextView TxtAssetDriver => _txtAssetDriver ?? (_txtAssetDriver = FindViewById<TextView>(Resource.Id.txtAssetDriver));
        private TextView TxtAssetLocation => _txtAssetLocation ?? (_txtAssetLocation = FindViewById<TextView>(Resource.Id.txtAssetLocation));
        private TextView TxtLastUpdate => _txtLastUpdate ?? (_txtLastUpdate = FindViewById<TextView>(Resource.Id.txtLastUpdate));
        private Button BtnMovementAlert => _btnMovementAlert ?? (_btnMovementAlert = FindViewById<Button>(Resource.Id.btnMovementAlert));
        private Button BtnRecoveryMode => _btnRecoveryMode ?? (_btnRecoveryMode = FindViewById<Button>(Resource.Id.btnRecoveryMode));
        private Button BtnImmobiliser => _btnImmobiliser ?? (_btnImmobiliser = FindViewById<Button>(Resource.Id.btnImmobiliser));
        private Button BtnRadar => _btnRadar ?? (_btnRadar = FindViewById<Button>(Resource.Id.btnRadar));
        private Button BtnEditDetails => _btnEditDetails ?? (_btnEditDetails = FindViewById<Button>(Resource.Id.btnEditDetails));

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityLiveTracking);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // A missing extra makes DeserializeObject throw, and the rest of the screen depends on
            // _asset.
            _asset = JsonConvert.DeserializeObject<AssetDetailed>(Intent.GetStringExtra("SerializedParameter"));
            TxtToolbarTitle.Text = _asset.Name;

            // The list always holds this single asset; refreshes replace its contents, not the
            // adapter.
            LstSearchResults.Adapter = new LiveAssetListAdapter(this, new List<Asset> { _asset });
            LstSearchResults.ItemClick += lstSearchResults_ItemClick;
            TxtSearch.AfterTextChanged += txtSearch_afterTextChanged;

            BtnMovementAlert.Click += btnMovementAlert_Click;
            BtnRecoveryMode.Click += btnRecoveryMode_Click;
            BtnImmobiliser.Click += btnImmobiliser_Click;
            BtnRadar.Click += btnRadar_Click;
            BtnEditDetails.Click += btnEditDetails_Click;
            // The buttons are labelled from the intent's asset right away, before the map or any
            // refresh arrives.
            ShowAssetCommands();

            ((SupportMapFragment)SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment)).GetMapAsync(this);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The setting is in seconds, e.g. 30 gives 30000 ms for both the first delay and the
            // interval.
            var refreshMilliseconds = SettingProvider.GetDefaultSelectedAssetRefreshPeriod() * 1000;
            // Timer callbacks run on a thread-pool thread, so the refresh is posted to the UI
            // thread.
            _timerAsset = new Timer(state => RunOnUiThread(RefreshAsset), null, refreshMilliseconds, refreshMilliseconds);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Stops refreshing while hidden; OnResume makes a new timer each time.
            _timerAsset?.Dispose();
            _timerAsset = null;
        }

        public override bool OnOptionsItemSelected(IMenuItem item)
        {
            if (item.ItemId == Android.Resource.Id.Home)
            {
                OnBackPressed();
                return true;
            }

            return base.OnOptionsItemSelected(item);
        }

        protected override void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            base.OnActivityResult(requestCode, resultCode, data);

            // The radar hands back the asset as it last loaded it
            if (requestCode == RadarRequestCode && resultCode == Result.Ok && data != null)
            {
                // Shown without moving the camera, so the user's current view is kept.
                ShowAsset(JsonConvert.DeserializeObject<AssetDetailed>(data.GetStringExtra("SerializedParameter")), false);
            }
        }

        public void OnMapReady(GoogleMap googleMap)
        {
            _map = googleMap;
            _map.MapType = SettingProvider.GetDefaultMapType() == MapTypes.Satellite ? GoogleMap.MapTypeSatellite : GoogleMap.MapTypeNormal;
            // The cluster manager draws the marker; its renderer has to be set before ShowAsset
            // adds the first item.
            _clusterManager = new ClusterManager(this, _map);
            _clusterManager.Renderer = new ClusterRenderer(this, _map, _clusterManager);

            // The first draw always centres the camera on the asset.
            ShowAsset(_asset, true);
        }

        private void RefreshAsset()
        {
            // Offline ticks are skipped silently; the next tick tries again.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return;
            }

            // Whether the camera follows the refreshed position comes from the user's pan setting.
            SharedUi.LoadDetailedAsset(this, true, _asset.Id, true, LoadDetailedAsset_onError, asset => ShowAsset(asset, SettingProvider.GetDefaultPanToAssetPosition()), null, false);
        }

        private void LoadDetailedAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void ShowAsset(AssetDetailed asset, bool moveCamera)
        {
            // Stored first, so ShowAssetCommands below and later command handlers see this copy.
            _asset = asset;

            TxtToolbarTitle.Text = asset.Name;
            TxtAssetName.Text = asset.Name;
            TxtAssetStatus.Text = asset.StatusHumanized;
            // The driver's name comes from the cached organisation info; it is empty if that info,
            // its driver list or a matching driver is missing.
            TxtAssetDriver.Text = OrganisationProvider.GetCurrentOrganisationInfo()?.Drivers?.FirstOrDefault(d => d.DriverId == asset.AllocatedDriverId)?.Name ?? string.Empty;
            TxtLastUpdate.Text = asset.LastConnectedUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
            ((LiveAssetListAdapter)LstSearchResults.Adapter).Refresh(new List<Asset> { asset }, TxtSearch.Text);
            // Relabels the command buttons from the new state, e.g. "Immobilise" becomes "Remove
            // Immobilisation" once the asset is immobilised or about to be.
            ShowAssetCommands();

            // Before the map is ready, or without a full position, the location label is blanked
            // and the marker is left unchanged.
            if (_map == null || !asset.LastLatitude.HasValue || !asset.LastLongitude.HasValue)
            {
                TxtAssetLocation.Text = string.Empty;
                return;
            }

            var position = new LatLng((double)asset.LastLatitude.Value, (double)asset.LastLongitude.Value);
            // Five decimals with a dot in every locale, so 51.5 and -0.12 show as "51.50000,
            // -0.12000".
            TxtAssetLocation.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.00000}, {1:0.00000}", position.Latitude, position.Longitude);

            // Clearing before adding keeps exactly one item, and Cluster() is what redraws the
            // map.
            _clusterManager.ClearItems();
            _clusterManager.AddItem(new ClusterItem(position, asset.Name, asset.Id, asset.IconName, asset.InTrip));
            _clusterManager.Cluster();

            if (moveCamera)
            {
                _map.MoveCamera(CameraUpdateFactory.NewLatLngZoom(position, AssetZoom));
            }
        }

        private void ShowAssetCommands()
        {
            // Each command offers the step the asset's state allows
            BtnMovementAlert.Text = _asset.HasMovementAlert ? "Remove Movement Alert" : "Set Movement Alert";
            BtnRecoveryMode.Text = _asset.InOrEnteringRecoveryMode ? "Leave Recovery Mode" : "Enter Recovery Mode";
            BtnImmobiliser.Text = _asset.ImmobilisedOrAboutToBeImmobilised ? "Remove Immobilisation" : "Immobilise";
            // Commands the asset doesn't support are removed from the layout, not just disabled.
            BtnRecoveryMode.Visibility = _asset.SupportsRecoveryMode ? ViewStates.Visible : ViewStates.Gone;
            BtnImmobiliser.Visibility = _asset.SupportsImmobilisation ? ViewStates.Visible : ViewStates.Gone;
        }

        /// <summary>
        /// Every command ends here: hide the loader, then reload the asset so the flags and labels
        /// reflect what the device now reports.
        /// </summary>
        private void AssetCommand_onDone(bool state)
        {
            PlatformUi.HideLoader();
            // The reload keeps the current view, since the camera is not moved.
            SharedUi.LoadDetailedAsset(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, true, LoadDetailedAsset_onError, asset => ShowAsset(asset, false), null, false);
        }

        /// <summary>
        /// onChosen gets the zero-based index of the tapped label; Cancel just closes the dialog.
        /// </summary>
        private void ChooseOption(string title, string[] labels, Action<int> onChosen)
        {
            new AlertDialog.Builder(this)
                .SetTitle(title)
                .SetItems(labels, (sender, args) => onChosen(args.Which))
                .SetNegativeButton("Cancel", (sender, args) => { })
                .Show();
        }

        /// <summary>
        /// The button toggles: an existing alert is removed, otherwise one is set.
        /// </summary>
        private void btnMovementAlert_Click(object sender, EventArgs e)
        {
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
            if (_asset.HasMovementAlert)
                SharedUi.RemoveMovementAlert(this, isOnline, LoadDetailedAsset_onError, AssetCommand_onDone);
            else
                SharedUi.SetMovementAlert(this, isOnline, _asset.InTrip ?? false, LoadDetailedAsset_onError, AssetCommand_onDone);
        }

        private void btnRecoveryMode_Click(object sender, EventArgs e)
        {
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
            // Leaving recovery mode needs no choice; entering it first asks for a duration.
            if (_asset.InOrEnteringRecoveryMode)
            {
                SharedUi.LeaveRecoveryMode(this, isOnline, LoadDetailedAsset_onError, AssetCommand_onDone);
                return;
            }

            // The chosen index is cast straight to RecoveryModeDuration, so the label order has to
            // match the enum's order.
            ChooseOption("Recovery Mode Duration", RecoveryMode.GetOptionLabels(), which =>
                SharedUi.EnterRecoveryMode(this, isOnline, LoadDetailedAsset_onError, AssetCommand_onDone,
                    RecoveryMode.GetSecondsForRecoveryDuration((RecoveryMode.RecoveryModeDuration)which)));
        }

        private void btnImmobiliser_Click(object sender, EventArgs e)
        {
            var isOnline = Connectivity.NetworkAccess == NetworkAccess.Internet;
            // True when the asset is neither immobilised nor about to be, so the chosen action
            // applies immobilisation rather than removing it.
            var setActive = !_asset.ImmobilisedOrAboutToBeImmobilised;

            ChooseOption(setActive ? "Immobilise" : "Remove Immobilisation", new[] { "Now", "Scheduled", "Timed" }, which =>
            {
                switch (which)
                {
                    // Now: acts at once in the direction setActive gives.
                    case 0:
                        if (setActive)
                            SharedUi.ActivateImmobiliser(this, isOnline, LoadDetailedAsset_onError, AssetCommand_onDone);
                        else
                            SharedUi.DeactivateImmobiliser(this, isOnline, LoadDetailedAsset_onError, AssetCommand_onDone);
                        break;
                    // Scheduled: a second dialog picks when the change starts. The index is cast
                    // to ScheduledStartTimeOffset, so labels and enum must share their order.
                    case 1:
                        ChooseOption(setActive ? "Immobilise In" : "Remove Immobilisation In", ImmobilisationScheduled.GetOptionLabels(), offset =>
                            SharedUi.SetScheduledImmobilisation(this, isOnline, setActive, LoadDetailedAsset_onError, () => AssetCommand_onDone(setActive),
                                ImmobilisationScheduled.GetSecondsToScheduledStart((ImmobilisationScheduled.ScheduledStartTimeOffset)offset)));
                        break;
                    // Timed: the chosen label's text, not its index, is mapped back to an offset.
                    // .Value expects every label from GetOptionLabels to map back to an offset.
                    case 2:
                        var labels = ImmobilisationAdvanced.GetOptionLabels();
                        ChooseOption(setActive ? "Immobilise For" : "Remove Immobilisation For", labels, offset =>
                            SharedUi.SetTimedImmobilisation(this, isOnline, setActive, LoadDetailedAsset_onError, AssetCommand_onDone,
                                ImmobilisationAdvanced.GetSecondsToStartOrEnd(ImmobilisationAdvanced.GetScheduledAdvancedTimeOffsetFromLabel(labels[offset]).Value)));
                        break;
                }
            });
        }

        private void btnRadar_Click(object sender, EventArgs e)
        {
            var intent = new Intent(this, typeof(AssetRadarActivity));
            intent.PutExtra("SerializedParameter", JsonConvert.SerializeObject(_asset));
            // Sent for a result, which OnActivityResult matches by RadarRequestCode.
            StartActivityForResult(intent, RadarRequestCode);
        }

        private void btnEditDetails_Click(object sender, EventArgs e)
        {
            // Only the name is edited; type, description, department and code are resent from the
            // current asset unchanged.
            PlatformUi.ShowInputDialog(this, "Edit Details", null, _asset.Name, name =>
                SharedUi.UpdateAssetDetails(this, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id,
                    new AssetDetails { AssetTypeId = _asset.AssetTypeId, Name = name, Description = _asset.Description, DepartmentId = _asset.DepartmentId, AssetCode = _asset.Code },
                    LoadDetailedAsset_onError,
                    asset =>
                    {
                        // The updated asset replaces the shown one without moving the camera.
                        PlatformUi.HideLoader();
                        ShowAsset(asset, false);
                    }));
        }

        /// <summary>
        /// Filters the list rows by the search text on every edit.
        /// </summary>
        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            ((LiveAssetListAdapter)LstSearchResults.Adapter).Filter(TxtSearch.Text);
        }

        private void lstSearchResults_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Rows without a known position leave the camera where it is.
            if (((LiveAssetListAdapter)LstSearchResults.Adapter).ElementAt(e.Position) is Asset asset && asset.LastLatitude.HasValue && asset.LastLongitude.HasValue)
            {
                _map?.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng((double)asset.LastLatitude.Value, (double)asset.LastLongitude.Value), AssetZoom));
            }
        }
    }
}
