using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Android.App;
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
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using Xamarin.Essentials;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;
using ClusterItem = DrataNix.Mobile.Droid.Ui.Infrastructure.ClusterItem;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Activities
{
    /// <summary>
    /// The live view of the asset the asset list hands over, kept current at the selected asset refresh period.
    /// </summary>
    [Activity(Theme = "@style/TelematicsTheme", ScreenOrientation = ScreenOrientation.Portrait)]
    public class LiveTrackingActivity : BaseActivity, IOnMapReadyCallback
    {
        private const float AssetZoom = 15;

        private AssetDetailed _asset;
        private GoogleMap _map;
        private ClusterManager _clusterManager;
        private Timer _timerAsset;

        private TextView _txtToolbarTitle;
        private EditText _txtSearch;
        private StickyListHeadersListView _lstSearchResults;
        private TextView _txtAssetName;
        private TextView _txtAssetStatus;
        private TextView _txtAssetDriver;
        private TextView _txtAssetLocation;
        private TextView _txtLastUpdate;

        private TextView TxtToolbarTitle => _txtToolbarTitle ?? (_txtToolbarTitle = FindViewById<TextView>(Resource.Id.txtToolbarTitle));
        private EditText TxtSearch => _txtSearch ?? (_txtSearch = FindViewById<EditText>(Resource.Id.txtSearch));
        private StickyListHeadersListView LstSearchResults => _lstSearchResults ?? (_lstSearchResults = FindViewById<StickyListHeadersListView>(Resource.Id.lstSearchResults));
        private TextView TxtAssetName => _txtAssetName ?? (_txtAssetName = FindViewById<TextView>(Resource.Id.txtAssetName));
        private TextView TxtAssetStatus => _txtAssetStatus ?? (_txtAssetStatus = FindViewById<TextView>(Resource.Id.txtAssetStatus));
        private TextView TxtAssetDriver => _txtAssetDriver ?? (_txtAssetDriver = FindViewById<TextView>(Resource.Id.txtAssetDriver));
        private TextView TxtAssetLocation => _txtAssetLocation ?? (_txtAssetLocation = FindViewById<TextView>(Resource.Id.txtAssetLocation));
        private TextView TxtLastUpdate => _txtLastUpdate ?? (_txtLastUpdate = FindViewById<TextView>(Resource.Id.txtLastUpdate));

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            SetContentView(Resource.Layout.ActivityLiveTracking);

            SetSupportActionBar(FindViewById<Toolbar>(Resource.Id.toolbar));
            SupportActionBar.SetDisplayShowTitleEnabled(false);
            SupportActionBar.SetDisplayHomeAsUpEnabled(true);

            _asset = JsonConvert.DeserializeObject<AssetDetailed>(Intent.GetStringExtra("SerializedParameter"));
            TxtToolbarTitle.Text = _asset.Name;

            LstSearchResults.Adapter = new LiveAssetListAdapter(this, new List<Asset> { _asset });
            LstSearchResults.ItemClick += lstSearchResults_ItemClick;
            TxtSearch.AfterTextChanged += txtSearch_afterTextChanged;

            ((SupportMapFragment)SupportFragmentManager.FindFragmentById(Resource.Id.mapFragment)).GetMapAsync(this);
        }

        protected override void OnResume()
        {
            base.OnResume();
            var refreshMilliseconds = SettingProvider.GetDefaultSelectedAssetRefreshPeriod() * 1000;
            _timerAsset = new Timer(state => RunOnUiThread(RefreshAsset), null, refreshMilliseconds, refreshMilliseconds);
        }

        protected override void OnPause()
        {
            base.OnPause();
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

        public void OnMapReady(GoogleMap googleMap)
        {
            _map = googleMap;
            _map.MapType = SettingProvider.GetDefaultMapType() == MapTypes.Satellite ? GoogleMap.MapTypeSatellite : GoogleMap.MapTypeNormal;
            _clusterManager = new ClusterManager(this, _map);
            _clusterManager.Renderer = new ClusterRenderer(this, _map, _clusterManager);

            ShowAsset(_asset, true);
        }

        private void RefreshAsset()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return;
            }

            SharedUi.LoadDetailedAsset(this, true, _asset.Id, true, LoadDetailedAsset_onError, asset => ShowAsset(asset, SettingProvider.GetDefaultPanToAssetPosition()), null, false);
        }

        private void LoadDetailedAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void ShowAsset(AssetDetailed asset, bool moveCamera)
        {
            _asset = asset;

            TxtAssetName.Text = asset.Name;
            TxtAssetStatus.Text = asset.StatusHumanized;
            TxtAssetDriver.Text = OrganisationProvider.GetCurrentOrganisationInfo()?.Drivers?.FirstOrDefault(d => d.DriverId == asset.AllocatedDriverId)?.Name ?? string.Empty;
            TxtLastUpdate.Text = asset.LastConnectedUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? string.Empty;

            if (_map == null || !asset.LastLatitude.HasValue || !asset.LastLongitude.HasValue)
            {
                TxtAssetLocation.Text = string.Empty;
                return;
            }

            var position = new LatLng((double)asset.LastLatitude.Value, (double)asset.LastLongitude.Value);
            TxtAssetLocation.Text = string.Format(CultureInfo.InvariantCulture, "{0:0.00000}, {1:0.00000}", position.Latitude, position.Longitude);

            _clusterManager.ClearItems();
            _clusterManager.AddItem(new ClusterItem(position, asset.Name, asset.Id, asset.IconName, asset.InTrip));
            _clusterManager.Cluster();

            if (moveCamera)
            {
                _map.MoveCamera(CameraUpdateFactory.NewLatLngZoom(position, AssetZoom));
            }
        }

        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            ((LiveAssetListAdapter)LstSearchResults.Adapter).Filter(TxtSearch.Text);
        }

        private void lstSearchResults_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            if (((LiveAssetListAdapter)LstSearchResults.Adapter).ElementAt(e.Position) is Asset asset && asset.LastLatitude.HasValue && asset.LastLongitude.HasValue)
            {
                _map?.MoveCamera(CameraUpdateFactory.NewLatLngZoom(new LatLng((double)asset.LastLatitude.Value, (double)asset.LastLongitude.Value), AssetZoom));
            }
        }
    }
}
