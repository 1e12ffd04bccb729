/*
 * Shows the current organisation's assets in a searchable, pull-to-refresh list, and turns taps
 * and long presses into asset actions. OnCreateView wires up the views, then starts RefreshAssets.
 * RefreshAssets and every later action call a SharedUi method with an online flag and a pair of
 * callbacks. The onError callbacks report the failure, and the onLoaded callbacks hide the loader
 * and navigate to another activity. A long press first checks the favourite state, then builds a
 * popup menu whose items are hidden according to the user's permissions; the trips and asset
 * management items open further popup menus. The selected asset and three menu-visibility flags
 * are the state shared between these callbacks.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Runtime;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using DrataNix.Api.Model;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Unity;
using Activity = Android.App.Activity;
using Object = Java.Lang.Object;
using Connectivity = Xamarin.Essentials.Connectivity;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    /// <summary>
    /// Base fragment for the asset list. RefreshAsset_onRefreshed, LoadAssetTrips_onLoaded and
    /// LoadAssetChecklistSubmissions_onLoaded are virtual, so a subclass can change what happens
    /// after those loads.
    /// </summary>
    public class BaseAssetsFragment : AndroidX.Fragment.App.Fragment
    {
        /// <summary>
        /// Swipe layout wrapping the list. The list view is looked up inside it, and its Refreshing
        /// flag is turned on for forced refreshes and turned off in both refresh callbacks.
        /// </summary>
        private SwipeRefreshLayout _pulAssets;
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IAssetExpenseProvider _assetExpenseProvider;
        private IAssetReadingProvider _assetReadingProvider;
        private IUserProvider _userProvider;
        private ITripProvider _tripProvider;
        private IChecklistProvider _checklistProvider;
        private IDispatchProvider _dispatchProvider;
        private ISettingProvider _settingProvider;
        private IOrganisationProvider _organisationProvider;
        private IAssetTelemetryProvider _assetTelemetryProvider;
        private ILogger _logger;
        private EditText _txtSearch;
        private ListView _lstAssets;
        /// <summary>
        /// Asset that the current tap or menu acts on. Menu click handlers read this field when the
        /// item is clicked rather than capturing it, so they act on whichever asset was selected
        /// last.
        /// </summary>
        private Core.Model.Asset _selectedAsset;
        /// <summary>
        /// Set when the main menu is requested and cleared by its DismissEvent or a failed
        /// favourite check, so repeated long presses cannot stack several menus.
        /// </summary>
        private bool _isAssetMenuVisible;
        /// <summary>
        /// Same guard as above, for the trips popup opened from the main menu.
        /// </summary>
        private bool _isAssetTripsMenuVisible;
        /// <summary>
        /// Same guard as above, for the asset management popup opened from the main menu.
        /// </summary>
        private bool _isAssetManagementMenuVisible;

        /// <summary>
        /// Activity used as the context for SharedUi calls, dialogs and NavigateToWithResult
        /// intents; OnCreateView may replace it.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        /// Each service property resolves from the Unity container on first read and caches the
        /// result in its backing field, so later reads reuse the same instance. Code that calls
        /// _sharedUi directly relies on this property having been read first, which OnCreateView
        /// does.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());

        public IAssetExpenseProvider AssetExpenseProvider =>
            _assetExpenseProvider ?? (_assetExpenseProvider = Unity.Container.Resolve<IAssetExpenseProvider>());

        public IAssetReadingProvider AssetReadingProvider =>
            _assetReadingProvider ?? (_assetReadingProvider = Unity.Container.Resolve<IAssetReadingProvider>());

        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());

        public ITripProvider TripProvider => _tripProvider ?? (_tripProvider = Unity.Container.Resolve<ITripProvider>());

        public IChecklistProvider ChecklistProvider =>
            _checklistProvider ?? (_checklistProvider = Unity.Container.Resolve<IChecklistProvider>());

        public IDispatchProvider DispatchProvider =>
            _dispatchProvider ?? (_dispatchProvider = Unity.Container.Resolve<IDispatchProvider>());

        public ISettingProvider SettingProvider =>
            _settingProvider ?? (_settingProvider = Unity.Container.Resolve<ISettingProvider>());

        public IOrganisationProvider OrganisationProvider =>
            _organisationProvider ?? (_organisationProvider = Unity.Container.Resolve<IOrganisationProvider>());

        public IAssetTelemetryProvider AssetTelemetryProvider => _assetTelemetryProvider ?? (_assetTelemetryProvider = Unity.Container.Resolve<IAssetTelemetryProvider>());

        public ILogger Logger => _logger ?? (_logger = Unity.Container.Resolve<ILogger>());

        /// <summary>
        /// Stores the hosting activity up front; the parameterless constructor still runs first, so
        /// the retain flag is set either way.
        /// </summary>
        public BaseAssetsFragment(BaseActivity parentContext)
            : this()
        {
            ParentContext = parentContext;
        }

        /// <summary>
        /// RetainInstance keeps this fragment instance, and so its fields, across configuration
        /// changes such as rotation.
        /// </summary>
        public BaseAssetsFragment()
        {
            RetainInstance = true;
        }

        /// <summary>
        /// Builds the view and hooks up search, pull-to-refresh, tap and long-press handlers.
        /// ParentContext is replaced by the attached Activity whenever there is one, and falls back
        /// to CrossCurrentActivity only when no context was passed in. Either way the cast requires
        /// a BaseActivity. It then starts the first asset load and loads expense types.
        /// </summary>
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var sender = inflater.Inflate(Resource.Layout.AssetFragment, container, false);

            _txtSearch = sender.FindViewById<EditText>(Resource.Id.txtSearch);
            // Filters on every text change rather than on submit.
            _txtSearch.AfterTextChanged += txtSearch_afterTextChanged;
            _pulAssets = sender.FindViewById(Resource.Id.pullToRefresh)?.JavaCast<SwipeRefreshLayout>();
            // A pull gesture already shows the spinner, so it asks for a forced refresh.
            _pulAssets.Refresh += (s, args) => { this.RefreshAssets(true); };

            // The list is found inside the swipe layout, not the root view.
            _lstAssets = _pulAssets.FindViewById<ListView>(Resource.Id.lstAssets);
            _lstAssets.ItemClick += lstAssets_ItemClick;
            // Opens the menu anchored at the pressed row, using the default bottom gravity.
            _lstAssets.ItemLongClick += (s, e) =>
            {
                // Show popup for a favourite option
                PromptAssetMenu(e.Position, e.View);
            };
            // Fast scroll adds a draggable thumb for long asset lists.
            _lstAssets.FastScrollEnabled = true;

            //Sometimes The below null checks can be true - Microsoft Crash analytics confirmed this
            if (Activity != null || ParentContext == null)
                ParentContext = ((BaseActivity)(Activity ?? CrossCurrentActivity.Current.Activity));

            // The first load is not forced, so the spinner is not switched on manually here.
            this.RefreshAssets(false);
            // Expense types load alongside the assets. On success this only hides the loader;
            // errors go to HandleUnauthorizedException.
            SharedUi.LoadAssetExpenseTypes(ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                LoadAssetExpenseTypes_onError, LoadAssetExpenseTypes_onLoaded);

            return sender;
        }

        /// <summary>
        /// The adapter only exists after the first refresh callback. The null-conditional call
        /// makes typing before then a no-op.
        /// </summary>
        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            ((AssetsListAdapter)_lstAssets.Adapter)?.Filter(_txtSearch.Text);
        }

        /// <summary>
        /// Public entry point for reloading the list. Connectivity is read at call time and passed
        /// as a bool, and both callbacks stop the spinner.
        /// </summary>
        public void RefreshAssets(bool forceRefresh)
        {
            // Manually show the refresh indicator
            if (forceRefresh && !_pulAssets.Refreshing)
                _pulAssets.Refreshing = true;

            // Fetch assets for the currently selected organisation
            SharedUi.RefreshAsset(ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                forceRefresh,
                RefreshAsset_onError, RefreshAsset_onRefreshed);
        }

        /// <summary>
        /// Opens the long-press menu for a row. The flag is set before the favourite lookup starts,
        /// so a second long press during that lookup returns at once. The lookup's error callback
        /// clears the flag so the menu can be opened again; its success callback builds the menu.
        /// </summary>
        public void PromptAssetMenu(int itemPosition, View view, GravityFlags flags = GravityFlags.Bottom)
        {
            if (_isAssetMenuVisible)
                return;
            _isAssetMenuVisible = true;

            // The position goes to the adapter's ElementAt, so it must index the same list the
            // adapter shows.
            _selectedAsset = ((AssetsListAdapter)_lstAssets.Adapter).ElementAt(itemPosition);

            SharedUi.IsFavourited(
                ParentContext,
                _selectedAsset.Id,
                ex =>
                {
                    _isAssetMenuVisible = false;
                    PlatformUi.LogExceptionAndContinue(this, ex);
                },
                isFavourited => { ShowAssetMenu(isFavourited, view, flags); });
        }

        /// <summary>
        /// Like NavigateTo, but builds the intent from ParentContext rather than Activity and can
        /// carry a second string extra, SerializedCustomParameter1. Each extra is added only when
        /// it is non-null.
        /// </summary>
        protected void NavigateToWithResult(Type activity, string parameter = null, string customParameter1 = null, int enterAnimation = Resource.Animation.slide_in, int exitAnimation = Resource.Animation.slide_out)
        {
            var navigationEvent = new Intent(ParentContext, activity);
            
            // Pass along the required activity parameter
            if (parameter != null)
                navigationEvent.PutExtra("SerializedParameter", parameter);
            
            // Pass along another required activity parameter
            if (customParameter1 != null)
                navigationEvent.PutExtra("SerializedCustomParameter1", customParameter1);

            StartActivity(navigationEvent);
            // OverridePendingTransition must follow StartActivity directly to apply to that
            // transition; the slide animations are the defaults.
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        /// Starts an activity, with an optional string under SerializedParameter, using the
        /// attached Activity as the context.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_in, int exitAnimation = Resource.Animation.slide_out)
        {
            var navigationEvent = new Intent(Activity, activity);
            if (parameter != null)
                navigationEvent.PutExtra("SerializedParameter", parameter);

            StartActivity(navigationEvent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        /// Shared error sink for several loads; the handling itself is done by the parent activity.
        /// </summary>
        protected void HandleUnauthorizedException(Exception ex)
        {
            ParentContext.HandleUnauthorizedException(ex);
        }

        /// <summary>
        /// Builds and shows the per-asset popup menu. Items that do not apply are hidden, and the
        /// handlers attached afterwards act on _selectedAsset.
        /// </summary>
        private void ShowAssetMenu(bool isFavourited, View view, GravityFlags flags)
        {
            var menu = new PopupMenu(ParentContext, view, flags);

            // Force shown on android < 29
            var mPopup = menu.Class.GetDeclaredField("mPopup");
            // Reflection reaches the private mPopup field of PopupMenu and calls its
            // setForceShowIcon(true) so that item icons show. This depends on those private
            // framework names existing.
            mPopup.Accessible = true;
            var mPopupObject = mPopup.Get(menu);

            mPopupObject.Class.GetDeclaredMethod("setForceShowIcon", Java.Lang.Boolean.Type)
            .Invoke(mPopupObject, true);

            // The menu resource starts with every item, and the checks below hide the ones that do
            // not apply. Exactly one of add/remove favourite stays visible, chosen by
            // isFavourited.
            menu.Inflate(Resource.Menu.actions_asset);

            // Override hidden menus, add toggling of asset favourited & live tracking
            if (!isFavourited)
                menu.Menu.FindItem(Resource.Id.action_assetsRemoveFavourite).SetVisible(false);
            else
                menu.Menu.FindItem(Resource.Id.action_assetsAddFavourite).SetVisible(false);

            if (!UserProvider.CanAccessAssetTrips())
                menu.Menu.FindItem(Resource.Id.action_assetsTrips).SetVisible(false);

            // Capture and view share a single permission, so they are hidden together.
            if (!UserProvider.CanAccessAssetExpenses())
            {
                menu.Menu.FindItem(Resource.Id.action_assetsExpenseCapture).SetVisible(false);
                menu.Menu.FindItem(Resource.Id.action_assetsExpenseView).SetVisible(false);
            }

            if (!UserProvider.CanAccessDispatchRequests())
                menu.Menu.FindItem(Resource.Id.action_assetsDispatchLogon).SetVisible(false);

            if (!UserProvider.CanManageChecklistSubmissions())
                menu.Menu.FindItem(Resource.Id.action_assetsChecklistSubmissions).SetVisible(false);

            // When the user is already on duty with this same asset, the logon item is relabelled.
            // Clicking it still runs the dispatch case, which then calls LogOnForDispatch directly
            // because the asset ids match.
            if (UserProvider.CanAccessDispatchRequests() && DispatchProvider.IsUserLoggedOnForDuty() && DispatchProvider.GetTargetAsset().Id == _selectedAsset.Id)
                menu.Menu.FindItem(Resource.Id.action_assetsDispatchLogon).SetTitle("View Dispatch Requests");

            // Hide asset management menu if user doesn't have required permissions - this affects overall
            // if no feature on the menu
            if (!UserProvider.CanEnableDisableAssets() && !UserProvider.CanManageAssetReadings())
                menu.Menu.FindItem(Resource.Id.action_assetsAssetManagement).SetVisible(false);

            // The telemetry IO item needs the general asset access permission.
            if (!UserProvider.CanAccessAssets())
                menu.Menu.FindItem(Resource.Id.action_assetTelemetryIO).SetVisible(false);

            // Only show the options menu with at least one visible feature
            if (!menu.Menu.HasVisibleItems)
                return;

            menu.MenuItemClick += (s, args) =>
            {
                switch (args.Item.ItemId)
                {
                    // Both favourite items make the same SetFavourite call with only the asset id.
                    // On success the list is reloaded without forcing, so the menu reflects the
                    // new state next time.
                    case Resource.Id.action_assetsAddFavourite:
                    case Resource.Id.action_assetsRemoveFavourite:
                        {
                            SharedUi.SetFavourite(
                                ParentContext,
                                _selectedAsset.Id,
                                success =>
                                {
                                    RefreshAssets(false);
                                }
                            );

                            break;
                        }
                    case Resource.Id.action_assetsTrips:
                        {
                            // The submenu is anchored to the same row view and uses the same
                            // gravity as this menu.
                            ShowAssetTripsMenu(view, flags);

                            break;
                        }
                    case Resource.Id.action_assetsExpenseCapture:
                    {
                        // The asset is handed over through the provider; only the mode string
                        // "capture" or "view" travels in the intent.
                        AssetExpenseProvider.SetAssetExpenseAsset(_selectedAsset);
                        Logger.LogEvent("BaseAssetFrag: Navigate to expense capture");
                        NavigateTo(typeof(AssetExpensesActivity), "capture");
                        break;
                    }

                    case Resource.Id.action_assetsExpenseView:
                    {
                        AssetExpenseProvider.SetAssetExpenseAsset(_selectedAsset);
                        Logger.LogEvent("BaseAssetFrag: Navigate to expense view");
                        NavigateTo(typeof(AssetExpensesActivity), "view");
                        break;
                    }

                    case Resource.Id.action_assetsDispatchLogon:
                        {
                            // If the user is on duty with a different asset, they are asked to
                            // confirm switching. Confirming runs the log-off-then-log-on chain,
                            // and the return skips the direct logon below. Otherwise, whether off
                            // duty or on duty with this same asset, LogOnForDispatch is called
                            // straight away.
                            if (DispatchProvider.IsUserLoggedOnForDuty() &&
                                DispatchProvider.GetTargetAsset().Id != _selectedAsset.Id)
                            {
                                this.PlatformUi.ShowConfirmation(
                                    ParentContext,
                                    $"You are already logged on for dispatch using {DispatchProvider.GetTargetAsset()?.Name ?? "another asset"}. \n\nWould you like to log off duty for this asset before proceeding? All active dispatch requests will be rejected.",
                                    "Already Logged On",
                                    () => LogOffCurrentDispatchAndLogOnNew(_selectedAsset));

                                return;
                            }

                            SharedUi.LogOnForDispatch(
                                ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                _selectedAsset.Id,
                                ex => this.PlatformUi.LogExceptionAndContinue(ParentContext, ex),
                                LogOnForDispatch_onLoaded);

                            break;
                        }
                    case Resource.Id.action_assetsChecklistSubmissions:
                        {
                            // The target asset is stored before loading. The range covers the last
                            // Time.HoursInMonth hours, in UTC, up to now.
                            ChecklistProvider.SetTargetSubmissionAsset(_selectedAsset);

                            SharedUi.LoadChecklistSubmissionsByAsset(
                                ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                _selectedAsset.Id,
                                DateTime.UtcNow.AddHours(-Time.HoursInMonth),
                                DateTime.UtcNow,
                                true,
                                LoadChecklistSubmissions_onError,
                                LoadAssetChecklistSubmissions_onLoaded,
                                () => this.PlatformUi.HideLoader());

                            break;
                        }
                    case Resource.Id.action_assetsAssetManagement:
                        {
                            ShowAssetManagementMenu(view, flags);

                            break;
                        }
                    case Resource.Id.action_assetTelemetryIO:
                        {
                            // The asset is stored for the telemetry screen before its IO mappings
                            // load; success navigates in "monitoring" mode.
                            AssetTelemetryProvider.SetAssetForTelemetry(_selectedAsset);
                            SharedUi.LoadAssetIOMappings(
                                ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                _selectedAsset.Id,
                                UpdateAssetIOMapsList_onError,
                                UpdateAssetIOMapsList_onLoaded,
                                () => this.PlatformUi.HideLoader()
                            );
                            break;
                        }
                }
            };

            // Dismissal fires after an item click too, so the flag is cleared before any submenu
            // opens.
            menu.DismissEvent += (o, args) =>
            {
                _isAssetMenuVisible = false;
            };

            menu.Show();
        }

        /// <summary>
        /// Passes the error to the parent handler and stops the spinner so the list can be pulled
        /// again.
        /// </summary>
        private void RefreshAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
            _pulAssets.Refreshing = false;
        }

        /// <summary>
        /// A tap selects the asset before the permission check. A permitted tap then loads the
        /// detailed asset with forceRefresh true and the loader shown; the success callback opens
        /// live tracking.
        /// </summary>
        private void lstAssets_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            _selectedAsset = ((AssetsListAdapter)_lstAssets.Adapter).ElementAt(e.Position);
            if (!UserProvider.CanAccessLiveView())
            {
                this.PlatformUi.ShowInformation(ParentContext,
                    $"User does not have required permissions.",
                    "Unable to Load Live View");
                return;
            }

            SharedUi.LoadDetailedAsset(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                _selectedAsset.Id,
                forceRefresh: true,
                LoadDetailedAsset_onError,
                LoadDetailedAsset_onLoaded,
                null,
                showLoader: true);
        }

        /// <summary>
        /// Chains two calls: LogOnForDispatch for the new asset is only invoked from the log-off
        /// success callback, so it cannot run before the log-off has finished.
        /// </summary>
        private void LogOffCurrentDispatchAndLogOnNew(Core.Model.Asset newlyDispatchedAsset)
        {
            // Log of for dispatch using the current asset
            // Once logged off, can log on with this new asset
            SharedUi.LogOffDispatch(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                ex => this.PlatformUi.LogExceptionAndContinue(ParentContext, ex),
                onLoaded: () =>
                {
                    SharedUi.LogOnForDispatch(
                        ParentContext,
                        Connectivity.NetworkAccess == NetworkAccess.Internet,
                        newlyDispatchedAsset.Id,
                        ex => this.PlatformUi.LogExceptionAndContinue(ParentContext, ex),
                        LogOnForDispatch_onLoaded);
                }
            );
        }

        /// <summary>
        /// Trips submenu with two items. Both load trips over the same period and differ only in
        /// their callbacks.
        /// </summary>
        private void ShowAssetTripsMenu(View view, GravityFlags flags = GravityFlags.Bottom)
        {
            if (_isAssetTripsMenuVisible)
                return;
            _isAssetTripsMenuVisible = true;

            var menu = new PopupMenu(ParentContext, view, flags);

            // Force shown on android < 29
            var mPopup = menu.Class.GetDeclaredField("mPopup");
            mPopup.Accessible = true;
            var mPopupObject = mPopup.Get(menu);

            mPopupObject.Class.GetDeclaredMethod("setForceShowIcon", Java.Lang.Boolean.Type)
                .Invoke(mPopupObject, true);

            menu.Inflate(Resource.Menu.menu_assettrips);

            menu.MenuItemClick += (s, args) =>
            {
                // The target asset and the period are read on each click. For example, a default
                // period of 7 gives a range from UtcNow minus 7 days up to UtcNow.
                TripProvider.SetTargetAsset(_selectedAsset);
                int days = SettingProvider.GetDefaultTripHistoryPeriod();

                switch (args.Item.ItemId)
                {
                    case Resource.Id.menuItemAssetsListTripsDay:
                        {
                            SharedUi.LoadAssetTrips(
                                ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                _selectedAsset.Id,
                                DateTime.UtcNow.AddDays(-days),
                                DateTime.UtcNow,
                                true,
                                LoadAssetTrips_onError,
                                LoadAssetTrips_onLoaded,
                                showLoader: true);
                            break;
                        }
                    // Daily coverage first loads the trips, then its success callback loads
                    // coverage points for DateTime.Now before navigating.
                    case Resource.Id.menuItemAssetsListTripsDailyCoverage:
                        {
                            SharedUi.LoadAssetTrips(
                                ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                _selectedAsset.Id,
                                DateTime.UtcNow.AddDays(-days),
                                DateTime.UtcNow,
                                true,
                                LoadAssetTripsForDailyCoverage_onError,
                                (trips) => LoadAssetTripsForDailyCoverage_onLoaded(_selectedAsset, trips),
                                showLoader: true);
                            break;
                        }
                }
            };

            menu.DismissEvent += (o, args) =>
            {
                _isAssetTripsMenuVisible = false;
            };

            menu.Show();
        }

        /// <summary>
        /// Asset management submenu offering enable/disable and readings, each behind its own
        /// permission.
        /// </summary>
        private void ShowAssetManagementMenu(View view, GravityFlags flags = GravityFlags.Bottom)
        {
            if (_isAssetManagementMenuVisible)
                return;
            _isAssetManagementMenuVisible = true;

            var menu = new PopupMenu(ParentContext, view, flags);

            // Force shown on android < 29
            var mPopup = menu.Class.GetDeclaredField("mPopup");
            mPopup.Accessible = true;
            var mPopupObject = mPopup.Get(menu);

            mPopupObject.Class.GetDeclaredMethod("setForceShowIcon", Java.Lang.Boolean.Type)
                .Invoke(mPopupObject, true);

            menu.Inflate(Resource.Menu.menu_asset_management);

            // 'Disable' or show only the 'Enable' menu if the asset is enabled,
            // or vice versa
            if (!UserProvider.CanEnableDisableAssets())
            {
                menu.Menu.FindItem(Resource.Id.action_assetDisable).SetVisible(false);
                menu.Menu.FindItem(Resource.Id.action_assetEnable).SetVisible(false);
            }
            else
            {
                // Hides whichever item matches the current state. For an enabled asset, Enable is
                // hidden and only Disable remains.
                menu.Menu.FindItem(_selectedAsset.IsEnabled
                        ? Resource.Id.action_assetEnable
                        : Resource.Id.action_assetDisable)
                    .SetVisible(false);
            }

            // Hide asset readings menu if permissions not fulfilled
            if (!this.UserProvider.CanManageAssetReadings())
            {
                menu.Menu.FindItem(Resource.Id.action_assetReadings).SetVisible(false);
            }

            // Only show the options menu with at least one feature
            if (!menu.Menu.HasVisibleItems)
                return;

            menu.MenuItemClick += (s, args) =>
            {
                switch (args.Item.ItemId)
                {
                    // Calls _sharedUi directly, which relies on the SharedUi property having been
                    // read before.
                    case Resource.Id.action_assetReadings:
                        {
                            // We need to load the detailed asset for the asset readings to navigate
                            // to, else Solar Power and Unit price is null
                            this._sharedUi.LoadDetailedAsset(
                                ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                _selectedAsset.Id,
                                forceRefresh: false,
                                LoadDetailedAssetForReadings_onError,
                                LoadDetailedAssetForReadings_onLoaded,
                                null,
                                showLoader: true);
                            break;
                        }
                    case Resource.Id.action_assetDisable:
                    case Resource.Id.action_assetEnable:
                        {
                            // Sends the opposite of IsEnabled as the new state; for example, an
                            // enabled asset sends false. Success hides the loader and forces a
                            // refresh so the list shows the change.
                            this._sharedUi.EnableAsset(
                                ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                _selectedAsset.Id,
                                !_selectedAsset.IsEnabled,
                                ex => ParentContext.LogExceptionAndContinue(ex),
                                () =>
                                {
                                    this.PlatformUi.HideLoader();
                                    RefreshAssets(true);
                                }
                            );
                            break;
                        }
                }
            };

            menu.DismissEvent += (o, args) =>
            {
                _isAssetManagementMenuVisible = false;
            };

            menu.Show();
        }

        /// <summary>
        /// Second step of the readings flow. The readings result itself is not used here; on
        /// success the detailed asset is stored in the provider and the readings screen opens. On
        /// failure the error is logged and a retry message is shown.
        /// </summary>
        private void LoadDetailedAssetForReadings_onLoaded(AssetDetailed asset)
        {
            this._sharedUi.LoadAssetReadings(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                asset.Id,
                (ex) =>
                {
                    this.PlatformUi.LogExceptionAndContinue(ParentContext, ex);
                    this.PlatformUi.ShowInformation(ParentContext, "Please try again", "Could not load asset readings");
                },
                (assetReadings) =>
                {
                    AssetReadingProvider.SetAssetForAssetReadings(asset);

                    Logger.LogEvent("BaseAssetFrag: Navigate to asset readings view");
                    NavigateTo(typeof(AssetReadingsActivity));
                });
        }

        private void LoadDetailedAssetForReadings_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        /// <summary>
        /// Runs after a dispatch logon; the dispatch screen opens without any intent parameter.
        /// </summary>
        private void LogOnForDispatch_onLoaded()
        {
            Logger.LogEvent("BaseAssetFrag: Navigate to Dispatch Requests");
            NavigateTo(typeof(DispatchActivity));
        }

        private void LoadDetailedAsset_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        /// <summary>
        /// The detailed asset travels to live tracking as JSON under SerializedParameter.
        /// </summary>
        private void LoadDetailedAsset_onLoaded(AssetDetailed assetDetailed)
        {
            this.PlatformUi.HideLoader();
            Logger.LogEvent("BaseAssetFrag: Load asset live view");
            NavigateToWithResult(typeof(LiveTrackingActivity),
                parameter: JsonConvert.SerializeObject(assetDetailed));
        }

        /// <summary>
        /// Sorts the assets by Name; for example, "Van A", "Truck B", "Truck A" becomes "Truck A",
        /// "Truck B", "Van A". The adapter is created on the first result. Later results are
        /// refreshed with the current search text so the active filter is kept.
        /// </summary>
        protected virtual void RefreshAsset_onRefreshed(List<Core.Model.Asset> assets)
        {
            assets = assets.OrderBy(x => x.Name).ToList();

            _pulAssets.Refreshing = false;

            if (_lstAssets.Adapter == null)
                _lstAssets.Adapter = new AssetsListAdapter(ParentContext, this, assets);
            else
                ((AssetsListAdapter)_lstAssets.Adapter).Refresh(assets, _txtSearch.Text);
        }

        private void LoadAssetExpenseTypes_onError(Exception ex)
        {
            HandleUnauthorizedException(ex);
        }

        /// <summary>
        /// The expense types are not used here; success only hides the loader.
        /// </summary>
        private void LoadAssetExpenseTypes_onLoaded(List<AssetExpenseType> assetExpenseTypes)
        {
            this.PlatformUi.HideLoader();
        }

        /// <summary>
        /// Unlike the other trip handlers, a failed trips load goes to LogExceptionAndSignOut on
        /// the parent.
        /// </summary>
        private void LoadAssetTrips_onError(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Virtual so a subclass can handle the loaded trips; the base version hides the loader and
        /// opens the trips screen.
        /// </summary>
        protected virtual void LoadAssetTrips_onLoaded(List<Trip> assetTrips)
        {
            this.PlatformUi.HideLoader();
            Logger.LogEvent("BaseAssetFrag: Navigate to asset trips");
            NavigateTo(typeof(AssetTripsActivity));
        }

        private void LoadAssetTripsForDailyCoverage_onError(Exception ex)
        {
            this.PlatformUi.HideLoader();
            this.PlatformUi.LogExceptionAndContinue(this, ex);
        }

        /// <summary>
        /// Receives the asset from the trips callback and loads that asset's coverage points with
        /// nightMode false and the loader shown.
        /// </summary>
        private void LoadAssetTripsForDailyCoverage_onLoaded(Core.Model.Asset asset, List<Trip> trips)
        {
            this._sharedUi.LoadAssetDailyCoveragePoints(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                asset.Id,
                DateTime.Now,
                nightMode: false,
                LoadAssetDailyCoveragePoints_onError,
                LoadAssetDailyCoveragePoints_onLoaded,
                null,
                forceRefresh: false,
                showLoader: true);
        }

        private void LoadAssetDailyCoveragePoints_onError(Exception ex)
        {
            this.PlatformUi.HideLoader();
            this.PlatformUi.LogExceptionAndContinue(this, ex);
        }

        /// <summary>
        /// The points and truncation flag are not read here; success only hides the loader and
        /// navigates.
        /// </summary>
        private void LoadAssetDailyCoveragePoints_onLoaded(KeyValuePair<double[][], bool> pointsAndTruncationState)
        {
            this.PlatformUi.HideLoader();
            Logger.LogEvent("BaseAssetFrag: Navigate to asset daily coverage");
            NavigateTo(typeof(AssetDailyCoverageActivity));
        }

        /// <summary>
        /// With null or empty submissions this navigates straight away. Otherwise it collects the
        /// template id of each submission, duplicates included (ids 3, 3, 5 give [3, 3, 5]), and
        /// loads those templates for the current organisation before navigating. The templates are
        /// not used here, and cancelling hides the loader.
        /// </summary>
        protected virtual void LoadAssetChecklistSubmissions_onLoaded(List<ChecklistSubmission> submissions)
        {
            if (submissions == null || submissions.Count <= 0)
            {
                LoadChecklistSubmissions_onLoaded();
                return;
            }

            int[] templateIds = submissions.Select(s => s.ChecklistTemplateId)?.ToArray();
            SharedUi.LoadChecklistsTemplates(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                OrganisationProvider.GetCurrentOrganisation().Id,
                templateIds,
                false,
                LoadChecklistSubmissions_onError,
                templates => LoadChecklistSubmissions_onLoaded(),
                onCancelled: () => { this.PlatformUi.HideLoader(); });
        }

        /// <summary>
        /// Shared final step for both checklist paths: hide the loader, then open the submissions
        /// screen.
        /// </summary>
        private void LoadChecklistSubmissions_onLoaded()
        {
            this.PlatformUi.HideLoader();
            Logger.LogEvent("BaseAssetFrag: Navigate to checklist submissions");
            NavigateTo(typeof(ChecklistSubmissionActivity));
        }

        /// <summary>
        /// Only logs through the parent; it does not hide the loader.
        /// </summary>
        private void LoadChecklistSubmissions_onError(Exception ex)
        {
            ParentContext.LogExceptionAndContinue(ex);
        }

        private void UpdateAssetIOMapsList_onLoaded(List<AssetIOBaseMap> assetMaps)
        {
            this.PlatformUi.HideLoader();
            Logger.LogEvent("BaseAssetFrag: Navigate to asset io monitoring");
            NavigateTo(typeof(AssetTelemetryActivity), "monitoring");
        }

        /// <summary>
        /// Hides the loader, logs the error, then shows an error message.
        /// </summary>
        private void UpdateAssetIOMapsList_onError(Exception ex)
        {
            this.PlatformUi.HideLoader();
            this.PlatformUi.LogExceptionAndContinue(this, ex);
            this.PlatformUi.ShowInformation(this, "Could not load asset IO maps", "Error");
        }
    }
}
