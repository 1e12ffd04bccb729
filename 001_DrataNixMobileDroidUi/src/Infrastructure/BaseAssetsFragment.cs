/*
 * Shows a pull-to-refresh, searchable list of assets and sends a tap or a long-press menu choice
 * on to other activities. Data work goes through an ISharedUi instance. Each request passes the
 * parent activity, whether network access is Internet, and an error callback and a success
 * callback. Those callbacks then update the list or navigate. The first asset result creates the
 * AssetsListAdapter, and later results refresh it with the current search text, so the filter
 * survives a reload. A tap loads the asset's details and opens live tracking with them as JSON. A
 * long press opens a popup menu, trimmed by permissions, whose choices set provider state before
 * navigating.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content.PM;
using Android.Runtime;
using Android.Text;
using Android.Widget;
using AndroidX.Fragment.App;
using Newtonsoft.Json;
using DrataNix.Mobile.Common.Extensions;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Ui;
using Exception = System.Exception;
using IListAdapter = Android.Widget.IListAdapter;
using View = Android.Views.View;
using ViewGroup = Android.Views.ViewGroup;

using Microsoft.AppCenter.Analytics;
using Android.Database;
using AndroidX.SwipeRefreshLayout.Widget;
using Unity;
using DrataNix.Api.Model.v3;
using Plugin.CurrentActivity;
using Android.OS;
using Android.Views;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class BaseAssetsFragment : AndroidX.Fragment.App.Fragment
    {
        private SwipeRefreshLayout _pulAssets;
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IAssetExpenseProvider _assetExpenseProvider;
        private IUserProvider _userProvider;
        private ITripProvider _tripProvider;
        private EditText _txtSearch;
        private ListView _lstAssets;
        /// <summary>
        /// Holds the asset from the most recent tap on a list row.
        /// </summary>
        private Asset _selectedAsset;
        /// <summary>
        /// Stops a second popup from opening while one is showing. It is set before the menu is
        /// built and cleared only by the popup's DismissEvent.
        /// </summary>
        private bool _isAssetMenuVisible;

        /// <summary>
        /// Comes from the constructor or, if still null, is filled in OnCreateView from the current
        /// activity. It is used as the context for SharedUi calls, the adapter, the popup and error
        /// handling.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }

        public ISharedUi SharedUi
        {
            get
            {
                // Resolved from the Unity container on first access and cached in the field. The
                // other four service properties follow the same pattern.
                return _sharedUi ?? (_sharedUi = Unity.Container.Resolve<ISharedUi>());
            }
        }

        public IPlatformUi PlatformUi
        {
            get
            {
                return _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());
            }
        }

        public IAssetExpenseProvider AssetExpenseProvider
        {
            get
            {
                return _assetExpenseProvider ?? (_assetExpenseProvider = Unity.Container.Resolve<IAssetExpenseProvider>());
            }
        }

        public IUserProvider UserProvider
        {
            get
            {
                return _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());
            }
        }

        public ITripProvider TripProvider
        {
            get
            {
                return _tripProvider ?? (_tripProvider = Unity.Container.Resolve<ITripProvider>());
            }
        }

        public BaseAssetsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
        }

        public BaseAssetsFragment()
        {
            // We will be recreating this app if its backgrounded, so set this to true to preserve state.
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.fragment_assets, container, false);

            // Search text box
            _txtSearch = (view.FindViewById<EditText>(Resource.Id.txtSearch));
            // Each edit re-filters the list through the adapter.
            _txtSearch.AfterTextChanged += txtSearch_afterTextChanged;

            //list view
            _pulAssets = view.FindViewById(Resource.Id.pulAssets).JavaCast<SwipeRefreshLayout>();
            // A pull gesture forces a refresh, while the initial load in OnCreateView passes
            // false.
            _pulAssets.Refresh += delegate
            {
                RefreshAssets(true);
            };
            // The list is looked up inside the refresh layout rather than the root view.
            _lstAssets = _pulAssets.FindViewById<ListView>(Resource.Id.lstAssets);
            _lstAssets.ItemClick += lstAssets_ItemClick;
            _lstAssets.ItemLongClick += (s, e) => lstAssets_ItemLongClick(e);
            _lstAssets.FastScrollEnabled = true;

            // If the parent context is null try to get the active activity
            if (ParentContext == null)
            {
                // The cast requires the current activity to derive from BaseActivity.
                ParentContext = (BaseActivity) CrossCurrentActivity.Current.Activity;
            }

            // The initial load is not forced, so the refresh spinner is not switched on for it.
            RefreshAssets(false);

            // Load asset expense types
            SharedUi.LoadAssetExpenseTypes(ParentContext, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, LoadAssetExpenseTypes_onError, LoadAssetExpenseTypes_onLoaded);

            return view;
        }

        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            ((AssetsListAdapter)_lstAssets.Adapter)?.Filter(_txtSearch.Text);
        }

        public void RefreshAssets(bool forceRefresh)
        {
            // The spinner is switched on only for forced refreshes. The check skips setting it
            // when the pull gesture has already made it visible.
            if (forceRefresh && !_pulAssets.Refreshing)
            {
                _pulAssets.Refreshing = true;
            }

            SharedUi.RefreshAsset(ParentContext, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, forceRefresh, RefreshAsset_onError, RefreshAsset_onRefreshed);
        }

        public void AssetMenuClick(object sender, int position, View view, GravityFlags flags)
        {
            // Builds synthetic long-click arguments with a null parent and id 0. The long-click
            // handler reads only View and Position, so the menu opens exactly as for a real long
            // press, but with the caller's gravity.
            var args = new AdapterView.ItemLongClickEventArgs(true, null, view, position, 0);
            lstAssets_ItemLongClick(args, flags);
        }

        /// <summary>
        /// Both values travel as string extras under "SerializedParameter" and
        /// "SerializedCustomParameter1". Null values are left out rather than stored.
        /// </summary>
        protected void NavigateToWithResult(Type activity, string parameter = null, string customParameter1 = null, int enterAnimation = Resource.Animation.slide_in_right, int exitAnimation = Resource.Animation.slide_out_left)
        {
            var intent = new Android.Content.Intent(ParentContext, activity);

            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter); 
            }
            
            if (customParameter1 != null)
            {
                intent.PutExtra("SerializedCustomParameter1", customParameter1);
            }

            StartActivity(intent);
            // The transition override is applied right after StartActivity so it affects this
            // navigation.
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_in_right, int exitAnimation = Resource.Animation.slide_out_left)
        {
            // Builds the intent from the fragment's Activity, whereas NavigateToWithResult uses
            // ParentContext.
            var intent = new Android.Content.Intent(Activity, activity);

            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }

            StartActivity(intent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        protected void HandleUnauthorizedException(Exception ex)
        {
            ParentContext.HandleUnauthorizedException(ex);
        }

        private void RefreshAsset_onError(Exception ex)
        {
            // Errors go to the parent activity's handler first. The spinner is then stopped so a
            // failed refresh does not leave it spinning.
            HandleUnauthorizedException(ex);

            // Hide loader after refreshing assets
            _pulAssets.Refreshing = false;
        }

        private void lstAssets_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The position is resolved through the adapter, so it indexes whatever list the
            // adapter currently holds.
            _selectedAsset = ((AssetsListAdapter)_lstAssets.Adapter).ElementAt(e.Position);
            SharedUi.LoadDetailedAsset(ParentContext, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, _selectedAsset.Id, true, LoadDetailedAsset_onError, LoadDetailedAsset_onLoaded);
        }

        /// <summary>
        /// Real long presses use the default Bottom gravity, and AssetMenuClick passes its own
        /// gravity.
        /// </summary>
        private void lstAssets_ItemLongClick(AdapterView.ItemLongClickEventArgs e, GravityFlags flags = GravityFlags.Bottom)
        {
            if (_isAssetMenuVisible)
            {
                return;
            }

            _isAssetMenuVisible = true;

            var popupMenu = new PopupMenu(ParentContext, e.View, flags);

            // Uses Java reflection to read the PopupMenu's internal "mPopup" object and call its
            // "setForceShowIcon" method with true, so the menu shows its item icons.
            var field = popupMenu.Class.GetDeclaredField("mPopup");
            field.Accessible = true;
            var popup = field.Get(popupMenu);
            popup.Class
                .GetDeclaredMethod("setForceShowIcon", Java.Lang.Boolean.Type)
                .Invoke(popup, true);

            popupMenu.Inflate(Resource.Menu.menu_assets);

            // Hide menu items that the user doesn't have permission to see
            if (!UserProvider.CanAccessAssetTrips())
            {
                popupMenu.Menu.FindItem(Resource.Id.menu_asset_trips).SetVisible(false);
            }
            if (!UserProvider.CanAccessAssetExpenses())
            {
                popupMenu.Menu.FindItem(Resource.Id.menu_asset_expense_capture).SetVisible(false);
                popupMenu.Menu.FindItem(Resource.Id.menu_asset_expense_view).SetVisible(false);
            }
            if (!UserProvider.CanAccessDispatchRequests())
            {
                popupMenu.Menu.FindItem(Resource.Id.menu_asset_dispatch).SetVisible(false);
            }

            // If every item was hidden, the method returns without showing the menu or attaching
            // handlers.
            if (!popupMenu.Menu.HasVisibleItems)
            {
                return;
            }
            
            popupMenu.MenuItemClick += (s, args) =>
            {
                switch (args.Item.ItemId)
                {
                    case Resource.Id.menu_asset_trips:
                        // The captured position is looked up when the item is clicked, against the
                        // adapter's list at that moment.
                        var asset = ((AssetsListAdapter) _lstAssets.Adapter).ElementAt(e.Position);
                        TripProvider.SetTargetAsset(asset);
                        // Sets the asset on TripProvider and loads its trips from HoursInMonth
                        // hours before now up to now, both in UTC.
                        SharedUi.LoadAssetTrips(ParentContext, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet, asset.Id, DateTime.UtcNow.AddHours(-Time.HoursInMonth), DateTime.UtcNow, true, LoadAssetTrips_onError, LoadAssetTrips_onLoaded);
                        break;
                    case Resource.Id.menu_asset_expense_capture:
                        // The expense screen reads the asset from AssetExpenseProvider. The
                        // "capture" or "view" parameter selects the mode.
                        AssetExpenseProvider.SetAssetExpenseAsset(((AssetsListAdapter) _lstAssets.Adapter).ElementAt(e.Position));
                        Analytics.TrackEvent("Navigate to expense capture");
                        NavigateTo(typeof(AssetExpensesActivity), "capture");
                        break;
                    case Resource.Id.menu_asset_expense_view:
                        AssetExpenseProvider.SetAssetExpenseAsset(((AssetsListAdapter) _lstAssets.Adapter).ElementAt(e.Position));
                        Analytics.TrackEvent("Navigate to expense view");
                        NavigateTo(typeof(AssetExpensesActivity), "view");
                        break;
                    case Resource.Id.menu_asset_dispatch:
                        var selectedAsset = ((AssetsListAdapter)_lstAssets.Adapter).ElementAt(e.Position);
                        // Dispatch logon errors are logged through PlatformUi and then ignored.
                        // They do not go to the parent's unauthorized handling.
                        SharedUi.LogOnForDispatch(ParentContext, Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                            selectedAsset.Id, (ex) => this.PlatformUi.LogExceptionAndContinue(this, ex),
                            LogOnForDispatch_onLoaded);
                        break;
                    default:
                        // Unrecognised item ids are ignored.
                        return;
                }
            };

            popupMenu.DismissEvent += (o, args) =>
            {
                // Clearing the flag here lets the next long press open a new menu.
                _isAssetMenuVisible = false;
            };

            popupMenu.Show();
        }

        private void LogOnForDispatch_onLoaded()
        {
            Analytics.TrackEvent("Navigate to Dispatch Requests");
            NavigateTo(typeof(DispatchActivity));
        }

        private void LoadDetailedAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void LoadDetailedAsset_onLoaded(AssetDetailed assetDetailed)
        {
            // Hides the loader before leaving for live tracking.
            PlatformUi.HideLoader();
            Analytics.TrackEvent("Load asset live view");
            // The detailed asset is serialized to JSON and passed as "SerializedParameter" to
            // LiveTrackingActivity.
            NavigateToWithResult(typeof(LiveTrackingActivity), JsonConvert.SerializeObject(assetDetailed));
        }

        //After asset has been refreshed
        protected virtual void RefreshAsset_onRefreshed(List<Asset> assets)
        {
            assets = assets.OrderBy(x => x.Name).ToList();

            // Hide loader after refreshing assets
            _pulAssets.Refreshing = false;

            if (_lstAssets.Adapter == null)
            {
                // The first result creates the adapter and returns, because there is no filter to
                // re-apply yet.
                _lstAssets.Adapter = new AssetsListAdapter(ParentContext, this, assets);
                return;
            }

            ((AssetsListAdapter)_lstAssets.Adapter).Refresh(assets, _txtSearch.Text);
        }

        private void LoadAssetExpenseTypes_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        private void LoadAssetExpenseTypes_onLoaded(List<AssetExpenseType> assetExpenseTypes)
        {
        }

        private void LoadAssetTrips_onError(Exception ex)
        {
            // Unlike the other error callbacks, a failure to load trips logs the exception and
            // signs the user out.
            ParentContext.LogExceptionAndSignOut(ex);
        }

        protected virtual void LoadAssetTrips_onLoaded(List<Trip> assetTrips)
        {
            // Hides the loader and opens the trips screen. TripProvider already holds the target
            // asset, set before the load started.
            PlatformUi.HideLoader();
            Analytics.TrackEvent("Navigate to asset trips");
            NavigateTo(typeof(AssetTripsActivity));
        }
    }
}
