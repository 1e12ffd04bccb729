/*
 * Shows one tagged asset live. The asset arrives as JSON in the intent and fills the detail labels
 * and a one-item searchable list. Once the map is ready it also gets a single marker, with the
 * camera centred on it. While the screen is in the foreground, a timer reloads the asset every
 * refresh period and redraws it, panning only when the pan setting is on. ShowTaggedAsset is the
 * one place that writes the shown state, so the first render, each refresh and the stored
 * _taggedAsset stay in step. Tapping a list row, the asset or a gateway row, moves the camera to
 * it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using Android.App;
using Android.Content.PM;
using Android.Gms.Maps;
using Android.Gms.Maps.Model;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using Newtonsoft.Json;
using StickyListHeaders;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using TaggedAssetDetailed = DrataNix.Api.Model.v2.TaggedAssetDetailed;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// The live view of the tagged asset the tagged asset list hands over, kept current at the selected asset refresh period.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LiveTaggedAssetActivity : BaseActivity, IOnMapReadyCallback
    {
        /// <summary>
        /// Zoom level used for every camera move on this screen.
        /// </summary>
        private const float TaggedAssetZoom = 15;

        /// <summary>
        /// The asset as last shown; refreshes read its AssetId, so each one asks for the latest
        /// copy.
        /// </summary>
        private TaggedAssetDetailed _taggedAsset;
        private GoogleMap _map;
        /// <summary>
        /// The single marker on the map, replaced on every redraw.
        /// </summary>
        private Marker _marker;
        /// <summary>
        /// Exists only between OnResume and OnPause.
        /// </summary>
        private Timer _timerTaggedAsset;

        private TextView _txtToolbarTitle;
        private EditText _txtSearch;
        private StickyListHeadersListView _lstSearchResults;
        private TextView _txtTaggedAssetName;
        private TextView _txtTagTypeName;
        private TextView _txtTaggedAssetStatus;
        private TextView _txtLastGateway;
        private TextView _txtLastUpdate;

        private TextView TxtToolbarTitle => _txtToolbarTitle ?? (_txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle));
        private EditText TxtSearch => _txtSearch ?? (_txtSearch = FindViewById<EditText>(Resource.Id.txtSearch));
        private StickyListHeadersListView LstSearchResults => _lstSearchResults ?? (_lstSearchResults = FindViewById<StickyListHeadersListView>(Resource.Id.lstSearchResults));
        private TextView TxtTaggedAssetName => _txtTaggedAssetName ?? (_txtTaggedAssetName = FindViewById<TextView>(Resource.Id.txtTaggedAssetName));
        private TextView TxtTagTypeName => _txtTagTypeName ?? (_txtTagTypeName = FindViewById<TextView>(Resource.Id.txtTagTypeName));
        private TextView TxtTaggedAssetStatus => _txtTaggedAssetStatus ?? (_txtTaggedAssetStatus = FindViewById<TextView>(Resource.Id.txtTaggedAssetStatus));
        private TextView TxtLastGateway => _txtLastGateway ?? (_txtLastGateway = FindViewById<TextView>(Resource.Id.txtLastGateway));
        private TextView TxtLastUpdate => _txtLastUpdate ?? (_txtLastUpdate = FindViewById<TextView>(Resource.Id.txtLastUpdate));

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityLiveTaggedAsset);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            // The caller has to pass the serialised asset; a missing extra makes DeserializeObject
            // throw, and _taggedAsset would stay null for everything below.
            _taggedAsset = JsonConvert.DeserializeObject<TaggedAssetDetailed>(Intent.GetStringExtra("SerializedParameter"));
            TxtToolbarTitle.Text = _taggedAsset.Name;

            // The list always holds just this one asset; refreshes replace its contents, not the
            // adapter.
            LstSearchResults.Adapter = new LiveTaggedAssetListAdapter(this, new List<TaggedAssetDetailed> { _taggedAsset });
            LstSearchResults.ItemClick += lstSearchResults_ItemClick;
            TxtSearch.AfterTextChanged += txtSearch_afterTextChanged;

            ((SupportMapFragment)SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment)).GetMapAsync(this);
        }

        protected override void OnResume()
        {
            base.OnResume();
            // The setting is in seconds, so 30 becomes 30000 ms; the first tick comes one full
            // period after resuming, not immediately.
            var refreshMilliseconds = SettingProvider.GetDefaultSelectedAssetRefreshPeriod() * 1000;
            // Timer callbacks run on a thread-pool thread, so the refresh is posted to the UI
            // thread before it touches views.
            _timerTaggedAsset = new Timer(state => RunOnUiThread(RefreshTaggedAsset), null, refreshMilliseconds, refreshMilliseconds);
        }

        protected override void OnPause()
        {
            base.OnPause();
            // Stops refreshing while the screen is hidden; OnResume creates a new timer each time.
            _timerTaggedAsset?.Dispose();
            _timerTaggedAsset = null;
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

        public void OnMapReady(GoogleMap googleMap)
        {
            _map = googleMap;
            // Satellite only when that is the saved map type; every other value gives the normal
            // map.
            _map.MapType = SettingProvider.GetDefaultMapType() == MapTypes.Satellite ? GoogleMap.MapTypeSatellite : GoogleMap.MapTypeNormal;

            // The first draw always centres the camera, whatever the pan setting says.
            ShowTaggedAsset(_taggedAsset, true);
        }

        private void RefreshTaggedAsset()
        {
            // Offline ticks are skipped silently; the next tick tries again.
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return;
            }

            // Whether the camera follows the refreshed position comes from the user's pan setting.
            SharedUi.LoadDetailedTaggedAsset(this, true, _taggedAsset.AssetId, true, LoadDetailedTaggedAsset_onError, taggedAsset => ShowTaggedAsset(taggedAsset, SettingProvider.GetDefaultPanToAssetPosition()), null, false);
        }

        private void LoadDetailedTaggedAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void ShowTaggedAsset(TaggedAssetDetailed taggedAsset, bool moveCamera)
        {
            // Keep the newest copy so later refreshes and list filtering use it.
            _taggedAsset = taggedAsset;

            TxtTaggedAssetName.Text = taggedAsset.Name;
            TxtTagTypeName.Text = taggedAsset.TagTypeName;
            TxtTaggedAssetStatus.Text = taggedAsset.TaggedAssetStatusHumanized;
            TxtLastGateway.Text = taggedAsset.LastGWName;
            // Last contact as local time in the current culture's short date and time; empty when
            // the asset has never connected.
            TxtLastUpdate.Text = taggedAsset.LastConnected?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;
            ((LiveTaggedAssetListAdapter)LstSearchResults.Adapter).Refresh(new List<TaggedAssetDetailed> { taggedAsset }, TxtSearch.Text);

            // The labels and list are already updated, but without a map or a full position the
            // marker is left as it was.
            if (_map == null || !taggedAsset.Latitude.HasValue || !taggedAsset.Longitude.HasValue)
            {
                return;
            }

            var position = new LatLng((double)taggedAsset.Latitude.Value, (double)taggedAsset.Longitude.Value);
            // The old marker is removed first, so exactly one marker shows the asset.
            _marker?.Remove();
            _marker = _map.AddMarker(new MarkerOptions().SetPosition(position).SetTitle(taggedAsset.Name).SetSnippet(taggedAsset.TaggedAssetStatusHumanized));

            if (moveCamera)
            {
                // Refreshes pass the pan setting here, so with it off the marker moves while the
                // view stays put.
                _map.MoveCamera(CameraUpdateFactory.NewLatLngZoom(position, TaggedAssetZoom));
            }
        }

        /// <summary>
        /// Filters the list rows by the search text on every edit.
        /// </summary>
        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            ((LiveTaggedAssetListAdapter)LstSearchResults.Adapter).Filter(TxtSearch.Text);
        }

        private void lstSearchResults_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // Rows can be the asset itself or a gateway, so the item is type-tested below.
            var item = ((LiveTaggedAssetListAdapter)LstSearchResults.Adapter).ElementAt(e.Position);
            if (item is TaggedAssetGateway gateway)
            {
                // Gateway coordinates need no null check, unlike the asset's.
                _map?.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng(gateway.GatewayLatitude, gateway.GatewayLongitude), TaggedAssetZoom));
            }
            else if (item is TaggedAssetDetailed taggedAsset && taggedAsset.Latitude.HasValue && taggedAsset.Longitude.HasValue)
            {
                // An asset row without a known position leaves the camera where it is.
                _map?.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng((double)taggedAsset.Latitude.Value, (double)taggedAsset.Longitude.Value), TaggedAssetZoom));
            }
        }
    }
}
