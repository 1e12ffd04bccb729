/*
 * Lists the checklist submissions from about the last month, either for one asset or, when no
 * asset is given, for the active checklist's template, in a sticky-header list inside a
 * swipe-to-refresh layout. OnCreateView binds the views, wires the handlers and starts a load.
 * Each load goes through SharedUi with success and error callbacks. A successful load is rendered
 * at once, then the templates for those submissions are loaded and the same list is rendered
 * again. Two SwipeRefreshLayouts, one around the list and one around the empty state, are swapped
 * by RenderResult and have their spinners set and cleared together. After a pause, the next resume
 * forces a reload.
 */
using System;
using System.Linq;
using System.Net;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Plugin.CurrentActivity;
using StickyListHeaders;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Xamarin.Essentials;
using ActionBar = AndroidX.AppCompat.App.ActionBar;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using ChecklistSubmission = DrataNix.Api.Model.ChecklistSubmission;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;
using ToolbarAppCompatActivity = AndroidX.AppCompat.App.AppCompatActivity;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class ChecklistSubmissionFragment : Fragment
    {
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private ILogger _logger;
        private IChecklistProvider _checklistProvider;
        private IUserProvider _userProvider;
        private IOrganisationProvider _organisationProvider;

        private SwipeRefreshLayout _pulChecklistSubmissions;
        private SwipeRefreshLayout _pulChecklistNoSubmissions;
        private TextView _txtNoChecklistSubmissions;
        private StickyListHeadersListView _lstChecklistSubmissions;
        /// <summary>
        /// Null means submissions are loaded by the active checklist's template rather than by
        /// asset id.
        /// </summary>
        private readonly Asset _asset;
        /// <summary>
        /// Set in OnPause and cleared after the reload in OnResume, so the first resume after
        /// creation does not load a second time on top of OnCreateView's load.
        /// </summary>
        private bool _wasInBackground;
        /// <summary>
        /// Later casts to ChecklistSubmissionActivity mean this must be that activity type by the
        /// time SetupUi runs.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }

        #region Dependency Injection

        /// <summary>
        /// Each service below is resolved from the Unity container on first access and cached in
        /// its backing field.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ??= Infrastructure.Unity.Container.Resolve<ISharedUi>();

        public IPlatformUi PlatformUi => _platformUi ??= Infrastructure.Unity.Container.Resolve<IPlatformUi>();
        public ILogger Logger => _logger ??= Infrastructure.Unity.Container.Resolve<ILogger>();
        public IChecklistProvider ChecklistProvider => _checklistProvider ??= Infrastructure.Unity.Container.Resolve<IChecklistProvider>();
        public IUserProvider UserProvider => _userProvider ??= Infrastructure.Unity.Container.Resolve<IUserProvider>();
        public IOrganisationProvider OrganisationProvider => _organisationProvider ??= Infrastructure.Unity.Container.Resolve<IOrganisationProvider>();

        #endregion

        public ChecklistSubmissionFragment(BaseActivity parentContext, Asset asset) : this()
        {
            ParentContext = parentContext;
            _asset = asset;
        }

        /// <summary>
        /// RetainInstance keeps this instance, and so _asset, when the hosting activity is
        /// recreated for a configuration change.
        /// </summary>
        public ChecklistSubmissionFragment()
        {
            RetainInstance = true;
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // The views must be bound before SetupUi and RefreshSubmissions, because both use
            // these fields straight away.
            var mainView = inflater.Inflate(Resource.Layout.checklist_submission_fragment, container, false);
            _pulChecklistSubmissions = mainView.FindViewById<SwipeRefreshLayout>(Resource.Id.pulChecklistSubmissions);
            _pulChecklistNoSubmissions = mainView.FindViewById<SwipeRefreshLayout>(Resource.Id.pulChecklistNoSubmissions);
            _txtNoChecklistSubmissions = mainView.FindViewById<TextView>(Resource.Id.txtNoChecklistSubmissions);
            _lstChecklistSubmissions = _pulChecklistSubmissions.FindViewById<StickyListHeadersListView>(Resource.Id.lstChecklistSubmissions);
            SetupUi();
            // Plain load with the loader shown, not a forced refresh.
            RefreshSubmissions(false, true);
            // Shows the empty-state layout with its message hidden, so the screen does not claim
            // there are no submissions while the first load is running.
            RenderResult(false, true);
            return mainView;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Without a preceding OnPause, the data from OnCreateView is still current.
            if (!_wasInBackground)
            {
                return;
            }

            // Forced reload with no loader; the pull-to-refresh spinners show progress instead.
            RefreshSubmissions(true, false);

            _wasInBackground = false;
        }

        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        protected void LogExceptionAndContinue(Exception ex)
        {
            ParentContext.LogExceptionAndContinue(ex);
        }

        /// <summary>
        /// The optional parameter travels as the "SerializedParameter" extra, and the default
        /// animations slide the new screen in from the right.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_from_right, int exitAnimation = Resource.Animation.slide_to_left)
        {
            var intent = new Intent(ParentContext, activity);
            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }
            StartActivity(intent);
            // Called right after StartActivity so it applies to that transition.
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }

        /// <summary>
        /// forceRefresh turns on both spinners and is passed to SharedUi, and showLoader is passed
        /// through. The time window runs from Time.HoursInMonth hours ago to now in UTC. The online
        /// flag comes from Xamarin.Essentials connectivity. With no asset and no active checklist,
        /// an error is shown and dismissing it goes back.
        /// </summary>
        public void RefreshSubmissions(bool forceRefresh, bool showLoader)
        {
            if (forceRefresh)
            {
                // If either spinner is idle, both are turned on, so the two layouts never disagree
                // about refreshing.
                if (!_pulChecklistSubmissions.Refreshing || !_pulChecklistNoSubmissions.Refreshing)
                {
                    _pulChecklistSubmissions.Refreshing = true;
                    _pulChecklistNoSubmissions.Refreshing = true;
                }
            }

            // Switches to the list layout before the request, whatever the previous result was.
            RenderResult(true, false);

            if (_asset == null && ChecklistProvider.GetActiveChecklist() != null)
            {
                SharedUi.LoadChecklistSubmissionsByTemplate(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, ChecklistProvider.GetActiveChecklist().ChecklistTemplateId, DateTime.UtcNow.AddHours(-Time.HoursInMonth), DateTime.UtcNow, forceRefresh,
                    LoadChecklistSubmission_onError,
                    LoadChecklistSubmission_onLoaded, showLoader: showLoader);
                return;
            }

            if (_asset == null)
            {
                // Neither an asset nor an active checklist is available, so there is nothing to
                // query.
                PlatformUi.ShowInformation(ParentContext, "Unable to retrieve checklist submissions for selected asset", "Error", () => { ParentContext.OnBackPressed(); });
                return;
            }

            var dateFrom = DateTime.UtcNow.AddHours(-Time.HoursInMonth); //1 months ago
            var dateTo = DateTime.UtcNow;
            SharedUi.LoadChecklistSubmissionsByAsset(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, _asset.Id, dateFrom, dateTo, forceRefresh,
                LoadChecklistSubmission_onError,
                LoadChecklistSubmission_onLoaded, showLoader: showLoader);
        }

        /// <summary>
        /// The hosting Activity takes priority over the constructor's value. CrossCurrentActivity
        /// is used only when there is no hosting Activity and no ParentContext.
        /// </summary>
        private void SetupUi()
        {
            if (Activity != null || ParentContext == null)
            {
                ParentContext = (Activity ?? CrossCurrentActivity.Current.Activity) as BaseActivity;
            }

            //Fix the toolbar since the fragment gets whacky with the toolbar when navigating
            ((ChecklistSubmissionActivity)ParentContext).ToolbarCount = null;

            //Force refresh event handlers
            _pulChecklistSubmissions.Refresh += (sender, args) => { RefreshSubmissions(true, false); };
            // Either layout can be pulled, because only one of them is visible at a time.
            _pulChecklistNoSubmissions.Refresh += (sender, args) => { RefreshSubmissions(true, false); };

            //Only allow item selection if permissions allow it
            if (UserProvider.CanManageChecklistSubmissions())
            {
                // Without this handler, rows cannot be opened for review at all.
                _lstChecklistSubmissions.ItemClick += lstChecklistSubmissions_ItemClick;
            }
        }


        /// <summary>
        /// The selection is handed over through ChecklistProvider.SetTargetChecklistSubmission
        /// instead of an intent extra, which is why NavigateTo is called without a parameter.
        /// </summary>
        private void lstChecklistSubmissions_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var selectedChecklist = ((ChecklistSubmissionListAdapter)_lstChecklistSubmissions.Adapter).ElementAt(e.Position);
            if (selectedChecklist == null)
            {
                // A null row triggers a forced reload once the message is dismissed.
                PlatformUi.ShowInformation(ParentContext, "Please select the checklist again", "Unable to load checklist", () => { RefreshSubmissions(true, false); });
                return;
            }

            ChecklistProvider.SetTargetChecklistSubmission(selectedChecklist);
            Logger.LogEvent("ChecklistSubmissionReviewFrag: Navigate to checklist submission review from checklist submission");
            NavigateTo(typeof(ChecklistSubmissionReviewActivity));
        }

        /// <summary>
        /// Shared by the submission load and the template load. It stops both spinners but leaves
        /// the current list and layout as they are.
        /// </summary>
        private void LoadChecklistSubmission_onError(Exception ex)
        {
            LogExceptionAndContinue(ex);
            _pulChecklistSubmissions.Refreshing = false;
            _pulChecklistNoSubmissions.Refreshing = false;
        }

        /// <summary>
        /// A null list shows an error and goes back. Otherwise the submissions are shown
        /// immediately, and the templates for their ids are then requested without forcing a
        /// refresh. The template callback captures the same list and renders it again.
        /// </summary>
        protected virtual void LoadChecklistSubmission_onLoaded(System.Collections.Generic.List<ChecklistSubmission> submissions)
        {
            if (submissions == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Unable to retrieve checklist submissions for selected asset", "Error", () => { ParentContext.OnBackPressed(); });
                return;
            }

            NavigateToSubmissionListAdapter(submissions);

            var templateIds = submissions?.Select(s => s.ChecklistTemplateId)?.ToArray();
            // Templates are requested for the current organisation's id together with the
            // submissions' template ids.
            var organisationId = OrganisationProvider.GetCurrentOrganisation().Id;
            SharedUi.LoadChecklistsTemplates(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, organisationId, templateIds, false,
                LoadChecklistSubmission_onError,
                templates => LoadChecklistTemplates_onLoaded(templates, submissions), null, false);
        }

        /// <summary>
        /// A null templates result shows an error but does not return, so the submissions are still
        /// rendered below it.
        /// </summary>
        protected virtual void LoadChecklistTemplates_onLoaded(DrataNix.Api.Model.ChecklistTemplatesVersioned templates, System.Collections.Generic.List<ChecklistSubmission> submissions)
        {
            if (templates == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Unable to retrieve checklist templates for selected asset", "Error", () => { ParentContext.OnBackPressed(); });
            }

            NavigateToSubmissionListAdapter(submissions);
        }

        /// <summary>
        /// refresh true shows the list layout and hides the empty one, and false does the reverse.
        /// For example, 3 loaded submissions give the list layout, and 0 give the empty layout with
        /// its message visible.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            if (refresh)
            {
                _pulChecklistSubmissions.Visibility = ViewStates.Visible;
                _pulChecklistNoSubmissions.Visibility = ViewStates.Gone;
            }
            else
            {
                _pulChecklistSubmissions.Visibility = ViewStates.Gone;
                _pulChecklistNoSubmissions.Visibility = ViewStates.Visible;
            }

            //IF we want to not show the Text UI on initial page load we use that on start to see the screen, when doing actions we want to show it if nothing is there
            _txtNoChecklistSubmissions.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }

        /// <summary>
        /// Callers pass a non-null list, because onLoaded returns early on null. The layout is
        /// chosen by count, the toolbar shows the count, and the list is re-sorted newest first by
        /// ReceivedDateTimeUtc. The spinners are always stopped here.
        /// </summary>
        private void NavigateToSubmissionListAdapter(System.Collections.Generic.List<ChecklistSubmission> submissions)
        {
            PlatformUi.HideLoader();
            RenderResult(submissions.Count != 0, false);
            ((ChecklistSubmissionActivity)ParentContext).ToolbarCount = submissions.Count;

            //Sort submissions by newest first
            submissions = submissions.OrderByDescending(c => c.ReceivedDateTimeUtc).ToList();

            _pulChecklistSubmissions.Refreshing = false;
            _pulChecklistNoSubmissions.Refreshing = false;

            // The adapter is created on the first load and reused with Refresh on every later
            // load.
            if (_lstChecklistSubmissions.Adapter == null)
            {
                _lstChecklistSubmissions.Adapter = new ChecklistSubmissionListAdapter(ParentContext, submissions);
            }
            else
            {
                ((ChecklistSubmissionListAdapter)_lstChecklistSubmissions.Adapter).Refresh(submissions);
            }
        }
    }
}
