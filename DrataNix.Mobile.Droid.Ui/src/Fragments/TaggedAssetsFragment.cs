/*
 * Shows the host landing page's tagged assets with search filtering, pull-to-refresh and a
 * tap-through to a live view. OnCreateView finds the views, wires the handlers in SetupUi and
 * starts an unforced load. Later loads are forced, either by a pull or by OnResume after a pause.
 * Each load reports back through one of two callbacks. The success callback sorts by name, sets
 * the toolbar count and creates or refreshes the adapter. The error callback stops the spinners
 * and signs out. ParentContext is cast to LandingPageActivity throughout, so the fragment only
 * works under that host.
 */
using System;
using System.Linq;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Plugin.CurrentActivity;
using Unity;
using Xamarin.Essentials;
using AfterTextChangedEventArgs = Android.Text.AfterTextChangedEventArgs;
using Newtonsoft.Json;
using AlertDialog = Android.App.AlertDialog;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class TaggedAssetsFragment : Fragment
    {
        #region Private Variables
        //UI References
        private SwipeRefreshLayout _pulTaggedAssets;
        private SwipeRefreshLayout _pulNoTaggedAssets;
        private TextView _txtNoTaggedAssets;
        private ListView _lstTaggedAssets;
        private EditText _txtSearch;
        /// <summary>
        /// OnPause sets this flag and OnResume reads it. The first resume after creation therefore
        /// skips reloading, since OnCreateView has already started a load.
        /// </summary>
        private bool _wasInBackground;
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IUserProvider _userProvider;
        private ILogger _logger;

        #endregion

        #region Protected Variables
        /// <summary>
        /// This is null when the parameterless constructor is used, and SetupUi fills it from the
        /// attached activity.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }
        #endregion

        #region Constructors
        public TaggedAssetsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
        }

        public TaggedAssetsFragment()
        {
            // The instance is kept across configuration changes, so ParentContext can point at an
            // old activity; SetupUi re-checks it for that reason.
            RetainInstance = true;
        }
        #endregion

        #region Unity References
        /// <summary>
        /// Each service is resolved from the Unity container on first access and cached in its
        /// backing field.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());
        public ILogger Logger => _logger ?? (_logger = Infrastructure.Unity.Container.Resolve<ILogger>());
        #endregion

        #region UI Life Cycle
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var view = inflater.Inflate(Resource.Layout.tagged_assets_fragment, container, false);

            _txtSearch = view.FindViewById<EditText>(Resource.Id.tbSearch);
            _txtSearch.AfterTextChanged += txtSearch_afterTextChanged;

            _pulTaggedAssets = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeLayout);
            _pulNoTaggedAssets = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swipeLayoutEmpty);
            _lstTaggedAssets = _pulTaggedAssets.FindViewById<ListView>(Resource.Id.lstTaggedAssets);
            _txtNoTaggedAssets = view.FindViewById<TextView>(Resource.Id.txtNoTaggedAssets);
            _lstTaggedAssets.FastScrollEnabled = true;

            SetupUi();
            // The first load is unforced, so no pull spinner is shown for it.
            RefreshTaggedAssets(false);

            return view;
        }

        /// <summary>
        /// Until the first result creates the adapter, the null-conditional call makes typing do
        /// nothing.
        /// </summary>
        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            (_lstTaggedAssets.Adapter as TaggedAssetsListAdapter)?.Filter(_txtSearch.Text);
        }

        public override void OnResume()
        {
            base.OnResume();

            if (!_wasInBackground) return;
            RefreshTaggedAssets(true);
            _wasInBackground = false;
        }

        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }
        #endregion

        #region UI Implementation

        private void SetupUi()
        {
            // A stale or missing context is replaced by the current activity, or by the globally
            // tracked one if the fragment is not attached. The cast throws if that activity is not
            // a BaseActivity.
            if (ParentContext == null || ParentContext != Activity)
            {
                ParentContext = (BaseActivity)(Activity ?? CrossCurrentActivity.Current.Activity);
            }

            SharedUi.LoadCurrentOrganisation(ParentContext,
                LoadCurrentOrganisation_onError,
                LoadCurrentOrganisation_onSuccess);

            var landingPageActivity = (LandingPageActivity)ParentContext;
            // The count is cleared here until a successful load sets it again in
            // RefreshTaggedAsset_onRefreshed.
            landingPageActivity.ToolbarCount = null;

            // Both layouts get a handler because only one of them is visible at a time.
            _pulTaggedAssets.Refresh += (sender, args) =>
            {
                RefreshTaggedAssets(true);
            };
            _pulNoTaggedAssets.Refresh += (sender, args) =>
            {
                RefreshTaggedAssets(true);
            };
            _lstTaggedAssets.ItemClick += lstTaggedAssets_ItemClick;
        }

        private void LoadCurrentOrganisation_onSuccess(Organisation organisation)
        {
            var landingPageActivity = (LandingPageActivity)ParentContext;
            landingPageActivity.ToolbarTitle = organisation.Name;
        }

        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            var landingPageActivity = (LandingPageActivity)ParentContext;
            // A failed organisation lookup only falls back to a fixed title and is logged; it does
            // not sign the user out.
            landingPageActivity.ToolbarTitle = "Tagged Assets";
            ParentContext?.LogExceptionAndContinue(ex);
        }

        private void lstTaggedAssets_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var adapter = _lstTaggedAssets.Adapter as TaggedAssetsListAdapter;
            var taggedAsset = adapter.ElementAt(e.Position);
            // A null entry is treated as stale data: the user is informed and the callback forces
            // a reload.
            if (taggedAsset == null)
            {
                PlatformUi.ShowInformation(ParentContext,
                    "Please select the Tagged Asset again",
                    "Unable to load live map view",
                    () => { RefreshTaggedAssets(true); });
                return;
            }

            // Navigation stops here unless the user is allowed to open the live view.
            if (!UserProvider.CanAccessLiveView())
            {
                PlatformUi.ShowInformation(ParentContext,
                    "User does not have required permissions.",
                    "Unable to Load Live View");
                return;
            }

            PlatformUi.HideLoader();

            Logger.LogEvent("TagAssetFrag: Navigate to tagged asset live map from tagged asset");

            // The whole asset is passed as JSON under the "SerializedParameter" extra.
            NavigateTo(typeof(LiveTaggedAssetActivity), JsonConvert.SerializeObject(taggedAsset));
        }

        /// <summary>
        /// The extra is added only for a non-null parameter. The transition override runs after
        /// StartActivity so that it applies to this launch.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.screen_right_in, int exitAnimation = Resource.Animation.screen_left_out)
        {
            var nextIntent = new Android.Content.Intent(Activity, activity);

            if (parameter != null)
                nextIntent.PutExtra("SerializedParameter", parameter);

            StartActivity(nextIntent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        #endregion

        #region Helper Methods

        private void RefreshTaggedAssets(bool forceRefresh)
        {
            // Spinners are set only for forced loads that are not already showing one; a user pull
            // has already set its own.
            if (forceRefresh && !_pulTaggedAssets.Refreshing)
            {
                _pulTaggedAssets.Refreshing = true;
                _pulNoTaggedAssets.Refreshing = true;
            }

            // The list layout is shown while the load runs, and the result then picks the final
            // layout.
            RenderResult(true, false);

            // The online flag comes from Xamarin.Essentials connectivity, and forceRefresh is
            // forwarded unchanged.
            SharedUi.RefreshTaggedAsset(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, forceRefresh, RefreshTaggedAsset_onError, RefreshTaggedAsset_onRefreshed);
        }

        protected void HandleUnauthorizedException(Exception ex)
        {
            ParentContext.HandleUnauthorizedException(ex);
        }

        protected virtual void RefreshTaggedAsset_onRefreshed(System.Collections.Generic.List<TaggedAssetDetailed> taggedAssets)
        {
            PlatformUi.HideLoader();

            // Sorting by name uses the default culture-aware string comparison.
            taggedAssets = taggedAssets.OrderBy(x => x.Name).ToList();

            _pulTaggedAssets.Refreshing = false;
            _pulNoTaggedAssets.Refreshing = false;

            var landingPageActivity = (LandingPageActivity)ParentContext;
            landingPageActivity.ToolbarCount = taggedAssets.Count;

            // For example, zero assets shows the empty layout and puts 0 in the toolbar count,
            // while three assets shows the list.
            RenderResult(taggedAssets.Count > 0, false);

            // The adapter is created only once. Later results go through Refresh together with the
            // current search text, so an active filter is re-applied to the new data.
            if (_lstTaggedAssets.Adapter == null)
            {
                _lstTaggedAssets.Adapter = new TaggedAssetsListAdapter(ParentContext, this, taggedAssets);
            }
            else
            {
                var adapter = (TaggedAssetsListAdapter)_lstTaggedAssets.Adapter;
                adapter.Refresh(taggedAssets, _txtSearch.Text);
            }
        }

        private void RefreshTaggedAsset_onError(Exception ex)
        {
            _pulTaggedAssets.Refreshing = false;
            _pulNoTaggedAssets.Refreshing = false;
            // Any refresh failure leads to a sign-out, not to a retry.
            LogExceptionAndSignOut(ex);
        }

        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Here refresh means "has items": it makes exactly one of the two swipe layouts visible.
        /// When isInitialLoad is true the no-items text is hidden, and otherwise it is shown.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            if (refresh)
            {
                _pulTaggedAssets.Visibility = ViewStates.Visible;
                _pulNoTaggedAssets.Visibility = ViewStates.Gone;
            }
            else
            {
                _pulTaggedAssets.Visibility = ViewStates.Gone;
                _pulNoTaggedAssets.Visibility = ViewStates.Visible;
            }

            _txtNoTaggedAssets.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }

        #endregion
    }
}
