/*
 * Shows a searchable, pull-to-refresh list of tagged assets inside the landing page activity, and
 * opens a live map activity for the tapped asset. OnCreateView finds the views, calls SetupUi to
 * bind the parent activity and event handlers, then starts a non-forced load through the shared UI
 * service. That service reports back to RefreshTaggedAsset_onRefreshed or
 * RefreshTaggedAsset_onError. Results are sorted by name and either seed a new list adapter or
 * refresh the existing one with the current search text. Pausing sets a flag so that the next
 * resume forces a reload.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Text;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Microsoft.AppCenter.Analytics;
using Newtonsoft.Json;
using Plugin.CurrentActivity;
using DrataNix.Api.Model.v2;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class TaggedAssetsFragment : Fragment
    {
        // views
        private SwipeRefreshLayout _pulTaggedAssets;

        /// <summary>
        /// Both refresh layouts get the same handler, and their spinners are always set and cleared
        /// together.
        /// </summary>
        private SwipeRefreshLayout _pulNoTaggedAssets;
        private TextView _txtNoTaggedAssets;
        private ListView _lstTaggedAssets;
        private EditText _txtSearch;

        // services and providers
        private bool _wasInBackground = false;

        /// <summary>
        /// These are resolved from the Unity container on first use by the properties below, then
        /// cached.
        /// </summary>
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IUserProvider _userProvider;

        /// <summary>
        /// This stays null when the parameterless constructor is used, and SetupUi fills it from
        /// the current activity.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }

        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());

        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

        public TaggedAssetsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
        }

        public TaggedAssetsFragment()
        {
            // Keeps this fragment instance across configuration changes such as rotation.
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            var rootView = inflater.Inflate(Resource.Layout.TaggedAssets, container, false);

            _txtSearch = rootView.FindViewById<EditText>(Resource.Id.txtSearch);
            // The handler uses a null-conditional call, so typing before the first result arrives
            // filters nothing.
            _txtSearch.AfterTextChanged += txtSearch_afterTextChanged;

            _pulTaggedAssets = rootView.FindViewById<SwipeRefreshLayout>(Resource.Id.pulTaggedAssets);
            _pulNoTaggedAssets = rootView.FindViewById<SwipeRefreshLayout>(Resource.Id.pulNoTaggedAssets);
            _lstTaggedAssets = _pulTaggedAssets.FindViewById<ListView>(Resource.Id.lstTaggedAssets);
            _txtNoTaggedAssets = rootView.FindViewById<TextView>(Resource.Id.txtNoTaggedAssets);

            _lstTaggedAssets.FastScrollEnabled = true;

            // SetupUi must run first, because RefreshTaggedAssets passes ParentContext to the
            // shared UI service.
            SetupUi();

            RefreshTaggedAssets(false);

            return rootView;
        }

        private void txtSearch_afterTextChanged(object sender, AfterTextChangedEventArgs e)
        {
            ((TaggedAssetsListAdapter)_lstTaggedAssets.Adapter)?.Filter(_txtSearch.Text);
        }

        public override void OnResume()
        {
            base.OnResume();

            // Set only by OnPause, so the first resume after creation does not trigger a second
            // load.
            if (_wasInBackground)
            {
                //Refresh the tagged assets if we navigate to the screen from the back thus restoring it from the background
                RefreshTaggedAssets(true);
                _wasInBackground = false;
            }
        }

        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        private void SetupUi()
        {
            if (ParentContext == null)
            {
                // The casts below assume the host activity is a LandingPageActivity.
                ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;
            }

            ((LandingPageActivity)ParentContext).ToolbarTitle = "Tagged Assets";
            ((LandingPageActivity)ParentContext).ToolbarCount = null;

            // A swipe on either layout forces a reload instead of using cached data.
            _pulTaggedAssets.Refresh += (sender, args) => RefreshTaggedAssets(true);
            _pulNoTaggedAssets.Refresh += (sender, args) => RefreshTaggedAssets(true);

            _lstTaggedAssets.ItemClick += lstTaggedAssets_ItemClick;
        }

        private void lstTaggedAssets_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // The click position indexes the adapter's current, possibly filtered, items. A null
            // item shows a message whose callback forces a reload.
            var taggedAsset = ((TaggedAssetsListAdapter)_lstTaggedAssets.Adapter).ElementAt(e.Position);

            if (taggedAsset == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Please select the Tagged Asset again", "Unable to load live map view",
                    () => RefreshTaggedAssets(true));
                return;
            }

            PlatformUi.HideLoader();

            // The asset is serialized to JSON and handed to the live map activity as its
            // parameter.
            Analytics.TrackEvent($"Navigate to tagged asset live map from tagged asset");

            // show the live map of the tagged asset
            NavigateTo(typeof(LiveTaggedAssetActivity), JsonConvert.SerializeObject(taggedAsset));
        }

        /// <summary>
        /// A non-null parameter travels as the "SerializedParameter" intent extra. The transition
        /// defaults to a slide-left animation pair.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_in_left,
                                  int exitAnimation = Resource.Animation.slide_out_left)
        {
            var intent = new Intent(Activity, activity);

            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }

            StartActivity(intent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        private void RefreshTaggedAssets(bool forceRefresh)
        {
            if (forceRefresh)
            {
                // The spinners are skipped when the list spinner is already running, for example
                // after a swipe has started it.
                if (!_pulTaggedAssets.Refreshing)
                {
                    _pulTaggedAssets.Refreshing = true;
                    _pulNoTaggedAssets.Refreshing = true;
                }
            }

            // With these arguments the list layout is shown, the empty layout is hidden, and the
            // no-assets text is made visible.
            RenderResult(true, false);

            // The network flag is true only when Connectivity reports full Internet access.
            SharedUi.RefreshTaggedAsset(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                forceRefresh,
                RefreshTaggedAsset_onError,
                RefreshTaggedAsset_onRefreshed,
                null);
        }

        protected void HandleUnauthorizedException(Exception ex)
        {
            ParentContext.HandleUnauthorizedException(ex);
        }

        protected virtual void RefreshTaggedAsset_onRefreshed(List<TaggedAssetDetailed> taggedAssets)
        {
            PlatformUi.HideLoader();

            // Sorting here means both a new adapter and a refreshed one receive the assets in name
            // order.
            taggedAssets = taggedAssets.OrderBy(x => x.Name).ToList();

            _pulTaggedAssets.Refreshing = false;
            _pulNoTaggedAssets.Refreshing = false;

            // The adapter is created once. Later loads reuse it and reapply the search text, so an
            // active filter survives a reload.
            if (_lstTaggedAssets.Adapter == null)
            {
                // Create an adapter for the list
                _lstTaggedAssets.Adapter = new TaggedAssetsListAdapter(ParentContext, this, taggedAssets);
            }
            else
            {
                // Update the list
                ((TaggedAssetsListAdapter)_lstTaggedAssets.Adapter).Refresh(taggedAssets, _txtSearch.Text);
            }
        }

        /// <summary>
        /// Clears both spinners before the parent activity logs the exception and signs the user
        /// out.
        /// </summary>
        private void RefreshTaggedAsset_onError(Exception ex)
        {
            _pulTaggedAssets.Refreshing = false;
            _pulNoTaggedAssets.Refreshing = false;

            LogExceptionAndSignOut(ex);
        }

        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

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

            // An initial load hides the no-assets text; any other call shows it.
            _txtNoTaggedAssets.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }
    }
}
