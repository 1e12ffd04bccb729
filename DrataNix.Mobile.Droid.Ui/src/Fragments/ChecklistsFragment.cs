/*
 * Shows the checklist templates the current user can complete in a pull-to-refresh list, and
 * starts, resumes or restarts a checklist when an item is tapped or a checklist barcode is
 * scanned. Loading is callback driven through SharedUi: LoadChecklists_onLoaded stores and sorts
 * the templates, fills the adapter, and then loads submission requests to decide whether the sync
 * button shows. A selection flows through ValidateAndLoadChecklist, which may download missing
 * documents through a chain of callbacks before reaching DisplayResumeRestartPrompt; a restart
 * waits for a device location before saving fresh progress and a submission request. The fields
 * _selectedChecklist, _existingProgress and _scannedBarcode carry the selection across these
 * asynchronous steps. The sync and barcode buttons live in the host activity, so the fragment
 * attaches, detaches and hides their handlers itself.
 */
using Android.OS;
using Android.Views;
using Android.Widget;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AndroidX.Fragment.App;
using Plugin.CurrentActivity;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using AndroidX.SwipeRefreshLayout.Widget;
using Android.Content;
using Java.Interop;
using Java.Lang.Reflect;
using ZXing;
using Parser = DrataNix.Mobile.Core.Utils.Parser;
using Organisation = DrataNix.Api.Model.v2.Organisation;
using ChecklistSubmissionRequest = DrataNix.Mobile.Common.Models.ChecklistSubmissionRequest;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// The host must be a BaseActivity, and SetupUi and the load callbacks also cast ParentContext
    /// to LandingPageActivity, so any other host fails on those casts.
    /// </summary>
    public class ChecklistsFragment : Fragment
    {
        #region Fields
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IOrganisationProvider _organisationProvider;
        private IChecklistProvider _checklistProvider;
        private IUserProvider _userProvider;
        private ILogger _logger;
        private IAssetProvider _assetProvider;
        private SwipeRefreshLayout _pulChecklists;
        private SwipeRefreshLayout _pulNoChecklists;
        private TextView _txtNoChecklists;
        private ListView _lstChecklists;
        private ImageButton _btnSync;
        private ImageButton _btnBarcodeScan;
        /// <summary>
        /// Set in OnPause and read in OnResume, so the first resume after creation does not reload
        /// on top of the load OnCreateView already started.
        /// </summary>
        private bool _wasInBackground;
        /// <summary>
        /// Guards against stacking a second popup on repeated long presses; the popup's dismiss
        /// handler clears it.
        /// </summary>
        private bool _isChecklistMenuVisible;
        /// <summary>
        /// Set by a long press or by ValidateAndLoadChecklist, and read later by the document
        /// download chain, the resume or restart prompt and the view-submissions menu action.
        /// </summary>
        private ChecklistTemplateWithQuestions _selectedChecklist;
        /// <summary>
        /// Progress saved for the selected checklist; the resume option is offered only when it
        /// exists and is not complete.
        /// </summary>
        private ChecklistProgress _existingProgress;
        /// <summary>
        /// The most recent loaded set of templates; barcode lookups search it, and while it is
        /// still null a scan ends in the invalid barcode toast through the catch block.
        /// </summary>
        private ChecklistTemplatesVersioned _checklists;
        /// <summary>
        /// While set, DisplayResumeRestartPrompt skips the prompt and restarts, and
        /// RestartChecklist uses its asset id to preselect an asset before clearing it.
        /// </summary>
        private ChecklistBarcode _scannedBarcode;
        protected BaseActivity ParentContext { get; set; }
        /// <summary>
        /// Each service is resolved from the Unity container on first access and cached in its
        /// backing field for later calls.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Unity.UnityContainerExtensions.Resolve<ISharedUi>(Infrastructure.Unity.Container));
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.UnityContainerExtensions.Resolve<IPlatformUi>(Infrastructure.Unity.Container));
        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Unity.UnityContainerExtensions.Resolve<IOrganisationProvider>(Infrastructure.Unity.Container));
        public IChecklistProvider ChecklistProvider => _checklistProvider ?? (_checklistProvider = Unity.UnityContainerExtensions.Resolve<IChecklistProvider>(Infrastructure.Unity.Container));
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.UnityContainerExtensions.Resolve<IUserProvider>(Infrastructure.Unity.Container));
        public ILogger Logger => _logger ?? (_logger = Unity.UnityContainerExtensions.Resolve<ILogger>(Infrastructure.Unity.Container));
        public IAssetProvider AssetProvider => _assetProvider ?? (_assetProvider = Unity.UnityContainerExtensions.Resolve<IAssetProvider>(Infrastructure.Unity.Container));
        #endregion

        #region Constructors
        /// <summary>
        /// Lets the creator supply the host activity before the fragment is attached; OnCreateView
        /// may replace it.
        /// </summary>
        public ChecklistsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
        }

        public ChecklistsFragment()
        {
            // Keeps this instance, with its fields, across configuration changes, while
            // OnCreateView rebuilds the views each time.
            RetainInstance = true;
        }
        #endregion

        #region Android Lifecycle
        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // An attached Activity always wins; with no Activity, an existing ParentContext is
            // kept, and only when both are missing is the current activity taken from
            // CrossCurrentActivity.
            if (Activity != null || ParentContext == null)
            {
                ParentContext = (BaseActivity)(Activity ?? CrossCurrentActivity.Current.Activity);
            }
            // Initialises Xamarin.Essentials with the host activity before Connectivity and
            // Geolocation are used in this fragment.
            Xamarin.Essentials.Platform.Init(ParentContext, savedInstanceState);
            var view = inflater.Inflate(Resource.Layout.fragment_checklists, container, false);

            _pulChecklists = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulChecklists);
            _pulNoChecklists = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulNoChecklists);
            _txtNoChecklists = view.FindViewById<TextView>(Resource.Id.txtNoChecklists);
            _lstChecklists = _pulChecklists.FindViewById<ListView>(Resource.Id.lstChecklists);
            // The sync and scan buttons are found on the activity rather than the inflated view
            // because they are not part of this fragment's layout.
            _btnSync = ParentContext.FindViewById<ImageButton>(Resource.Id.btnSync);
            _btnBarcodeScan = ParentContext.FindViewById<ImageButton>(Resource.Id.btnBarcodeScan);

            SetupUi();

            // The first load does not force a refresh, so SharedUi may serve cached checklists,
            // but the pull-to-refresh spinners are shown.
            RefreshChecklists(false, true);
            // The returned task is not awaited and its location is unused; any failure message
            // from GetDeviceLocationAsync appears when the screen opens.
            GetDeviceLocationAsync();

            return view;
        }

        public override void OnResume()
        {
            base.OnResume();

            // Only a return after OnPause forces a refresh, not the resume that follows creation.
            if (!_wasInBackground)
            {
                return;
            }

            RefreshChecklists(true, true);
            _wasInBackground = false;

            // Removing before adding keeps exactly one subscription for each button, however many
            // times the fragment is resumed.
            _btnSync.Click -= btnSync_Click;
            _btnSync.Click += btnSync_Click;
            _btnBarcodeScan.Click -= btnBarcodeScan_Click;
            _btnBarcodeScan.Click += btnBarcodeScan_Click;
        }

        public override void OnPause()
        {
            base.OnPause();

            _wasInBackground = true;
        }

        public override void OnDestroy()
        {
            base.OnDestroy();

            // The buttons belong to the activity, so they are hidden here or they would stay
            // visible and wired after this fragment is gone.
            _btnSync.Visibility = ViewStates.Gone;
            _btnBarcodeScan.Visibility = ViewStates.Gone;

            _btnSync.Click -= btnSync_Click;
            _btnBarcodeScan.Click -= btnBarcodeScan_Click;
        }
        #endregion

        #region Public Methodss
        /// <summary>
        /// Checks permission, shows the spinners, then asks SharedUi for templates using the online
        /// state and the organisation's template version; the result arrives through the onError,
        /// onLoaded or onCancelled callback.
        /// </summary>
        public void RefreshChecklists(bool forceRefresh, bool showLoader)
        {
            if (!UserProvider.CanCompleteChecklists())
            {
                PlatformUi.ShowInformation(ParentContext, "You do not have the required permissions to access this feature", "Error");
                return;
            }

            if (showLoader)
            {
                // Both layouts are set refreshing together whenever either one is not, so the
                // visible one always shows the spinner.
                if (!_pulChecklists.Refreshing || !_pulNoChecklists.Refreshing)
                {
                    _pulChecklists.Refreshing = true;
                    _pulNoChecklists.Refreshing = true;
                }
            }

            // Shows the list layout while loading; LoadChecklists_onLoaded later switches to the
            // empty layout when nothing is returned.
            RenderResult(true, false);

            SharedUi.LoadChecklists(
                ParentContext, 
                Connectivity.NetworkAccess == NetworkAccess.Internet, 
                OrganisationProvider.GetCurrentOrganisationInfo().Versions.ChecklistTemplateVersion, 
                forceRefresh,
                LoadChecklists_onError, 
                LoadChecklists_onLoaded,
                LoadChecklists_onCancelled);
        }

        /// <summary>
        /// Opens the popup for a long-pressed item; it sets _selectedChecklist without validating
        /// or loading the checklist.
        /// </summary>
        public void PromptChecklistsMenu(int itemPosition, View view, GravityFlags flags = GravityFlags.Bottom)
        {
            if (_isChecklistMenuVisible)
            {
                return;
            }

            _isChecklistMenuVisible = true;
            // Adapter positions match the name-sorted order set in LoadChecklists_onLoaded.
            _selectedChecklist = ((ChecklistsListAdapter)_lstChecklists.Adapter).ElementAt(itemPosition);
            ShowChecklistsMenu(view, flags);
        }
        #endregion

        #region Protected Methods
        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        protected void LogExceptionAndContinue(Exception ex)
        {
            ParentContext.LogExceptionAndContinue(ex);
        }

        /// <summary>
        /// The optional parameter is passed as the "SerializedParameter" extra, and the transition
        /// animations are applied right after the activity starts.
        /// </summary>
        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.side_in_left, int exitAnimation = Resource.Animation.slide_out_right)
        {
            var intent = new Intent(Activity, activity);

            if (parameter != null)
            {
                intent.PutExtra("SerializedParameter", parameter);
            }

            StartActivity(intent);
            Activity.OverridePendingTransition(enterAnimation, exitAnimation);
        }
        #endregion

        #region Private Methods
        private void SetupUi()
        {
            if (ParentContext == null)
            {
                // Covers the case where the constructor without a parent ran and no activity was
                // attached.
                ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;
            }

            // On success the toolbar shows the organisation name; on error it falls back to
            // "Checklists" and the error is logged without signing out.
            SharedUi.LoadCurrentOrganisation(ParentContext, LoadCurrentOrganisation_onError, LoadCurrentOrganisation_onSuccess);

            var landingPageActivity = (LandingPageActivity)ParentContext;
            // Clears the toolbar count until LoadChecklists_onLoaded sets it to the number of
            // templates.
            landingPageActivity.ToolbarCount = null;

            // Pulling either layout forces a server refresh instead of accepting cached data.
            _pulChecklists.Refresh += (sender, args) => RefreshChecklists(true, true);
            _pulNoChecklists.Refresh += (sender, args) => RefreshChecklists(true, true);
            _lstChecklists.ItemClick += lstChecklists_ItemClick;
            // A long press anchors the popup at the bottom right of the pressed row.
            _lstChecklists.ItemLongClick += (s, e) => PromptChecklistsMenu(e.Position, e.View, GravityFlags.Bottom | GravityFlags.Right);
            _btnSync.Click += btnSync_Click;

            // Shown straight away; LoadChecklists_onLoaded sets it visible again after each load.
            _btnBarcodeScan.Visibility = ViewStates.Visible;
            _btnBarcodeScan.Click += btnBarcodeScan_Click;
        }

        private void btnBarcodeScan_Click(object sender, EventArgs e)
        {
            PlatformUi.LaunchBarcodeScanner(ParentContext, OnBarcodeScanResult);
        }

        /// <summary>
        /// Ignores empty results; every failure inside the try, whether parsing, a barcode of
        /// another type, no match or no loaded checklists, ends in the same toast.
        /// </summary>
        private void OnBarcodeScanResult(Result result)
        {
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                return;
            }

            try
            {
                // The "as" cast yields null for a barcode that is not a ChecklistBarcode, and the
                // next line then throws into the catch block.
                var scannedBarcode = Parser.ProcessBarcodeResult(result.Text, BarcodeTypes.Checklist) as ChecklistBarcode;
                var checklist = _checklists.ChecklistTemplates.FirstOrDefault(ct => ct.ChecklistTemplateId.Equals(scannedBarcode.ChecklistId));

                if (checklist == null)
                {
                    throw new Exception("No valid checklist found");
                }

                // The barcode is stored only after a matching template is found, so a failed scan
                // does not replace it.
                _scannedBarcode = scannedBarcode;
                ValidateAndLoadChecklist(checklist);
            }
            catch
            {
                // Posted to the UI thread so the toast works whichever thread delivers the scan
                // result.
                ParentContext.RunOnUiThread(() => { Toast.MakeText(ParentContext, "Invalid barcode", ToastLength.Short).Show(); });
            }
        }

        private void LoadCurrentOrganisation_onSuccess(Organisation organisation)
        {
            var landingPageActivity = (LandingPageActivity)ParentContext;
            landingPageActivity.ToolbarTitle = organisation.Name;
        }

        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            var landingPageActivity = (LandingPageActivity)ParentContext;
            landingPageActivity.ToolbarTitle = "Checklists";
            ParentContext?.LogExceptionAndContinue(ex);
        }

        private void btnSync_Click(object sender, EventArgs e)
        {
            // Syncing is attempted only with internet access; offline, the user is told checklists
            // will sync later.
            if (Connectivity.NetworkAccess == NetworkAccess.Internet)
            {
                SharedUi.UploadPendingChecklists(ParentContext, true, UploadPendingChecklists_onError, UploadPendingChecklists_onUploaded, UploadPendingChecklists_onCancelled, true);
            }
            else
            {
                PlatformUi.ShowInformation(ParentContext, "Completed checklists will sync when online", "Unable To Sync Offline");
            }
        }

        /// <summary>
        /// After an upload error, the user is offered the option to clear pending uploads, as
        /// CheckForUploadClear shows.
        /// </summary>
        private void UploadPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            LogExceptionAndContinue(ex);
            CheckForUploadClear();
        }

        /// <summary>
        /// Offers to clear pending uploads only when online; accepting calls
        /// ClearPendingChecklists, declining leaves the uploads queued.
        /// </summary>
        private void CheckForUploadClear()
        {
            if (Connectivity.NetworkAccess != NetworkAccess.Internet)
            {
                return;
            }

            PlatformUi.ShowConfirmation(
                ParentContext,
                "A compatibility issue may exist. Clear pending uploads?", 
                "Error Uploading Checklists", 
                ClearPendingChecklists);
        }

        private void ClearPendingChecklists()
        {
            SharedUi.ClearPendingChecklists(ParentContext, true, ClearPendingChecklists_onError, ClearPendingChecklists_onCleared, ClearPendingChecklists_onCancelled, true);
        }

        private void ClearPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Please try again.", "Error While Clearing Pending Uploads");
        }

        /// <summary>
        /// The sync button is hidden only when the clear succeeds; a failed clear leaves it
        /// visible.
        /// </summary>
        private void ClearPendingChecklists_onCleared(bool success)
        {
            PlatformUi.HideLoader();
            if (success)
            {
                _btnSync.Visibility = ViewStates.Gone;
            }
        }

        private void ClearPendingChecklists_onCancelled()
        {
            Logger.LogEvent("CheckInform: Clear checklists cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Clear can be re-attempted if needed", "Clear Attempt Cancelled");
        }

        /// <summary>
        /// A failed upload leads to the same clear offer as an upload error.
        /// </summary>
        private void UploadPendingChecklists_onUploaded(bool success)
        {
            PlatformUi.HideLoader();
            if (success)
            {
                _btnSync.Visibility = ViewStates.Gone;
                PlatformUi.ShowInformation(ParentContext, "All pending checklists uploaded", "Sync Complete");
            }
            else
            {
                CheckForUploadClear();
            }
        }

        private void UploadPendingChecklists_onCancelled()
        {
            Logger.LogEvent("CheckFrag: Upload checklists cancelled");
            PlatformUi.HideLoader();
            PlatformUi.ShowInformation(ParentContext, "Upload will be attempted at a later stage", "Sync Cancelled");
        }

        private void lstChecklists_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            // ElementAt can return null for a position with no template, and the tap is then
            // ignored.
            var checklist = ((ChecklistsListAdapter)_lstChecklists.Adapter).ElementAt(e.Position);

            if (checklist == null)
            {
                return;
            }

            ValidateAndLoadChecklist(checklist);
        }
        
        /// <summary>
        /// Rejects templates with unsupported question types, marks the checklist active, loads
        /// saved progress, then either asks to download missing documents or goes straight to the
        /// resume or restart prompt.
        /// </summary>
        private void ValidateAndLoadChecklist(ChecklistTemplateWithQuestions selectedChecklist)
        {
            if (!ChecklistProvider.AreAllQuestionTypesSupported(selectedChecklist))
            {
                PlatformUi.ShowInformation(ParentContext, "This checklist contains a question type that is currently unsupported. Please check if an update is available.", "Warning");
                return;
            }

            ChecklistProvider.SetActiveChecklist(selectedChecklist);
            _selectedChecklist = selectedChecklist;

            try
            {
                // If loading progress fails, a message is shown but the flow continues below.
                _existingProgress = ChecklistProvider.LoadProgress(selectedChecklist.ChecklistTemplateId);
            }
            catch (Exception ex)
            {
                if (ex is UserNotAuthenticatedException)
                {
                    // The follow-up action runs from the information dialog's callback, so sign-in
                    // handling starts only after the user dismisses the message.
                    PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Progress", () => ParentContext.HandleUnauthorizedException(ex));
                }
                else
                {
                    PlatformUi.ShowInformation(this, "Please try again.", "Error While Loading Progress", () => ParentContext.LogExceptionAndContinue(ex));
                }
            }

            // A null result makes the check below false, so the flow goes on to the resume or
            // restart prompt rather than the download prompt.
            var missingChecklistFiles = SharedUi.GetMissingDocumentsFromChecklistFiles(ParentContext, selectedChecklist.ChecklistFiles, false);
            // Document hints are on whenever the template has any files, which makes
            // RestartChecklist start at the document list stage.
            ChecklistProvider.SetDocumentsListHintsVisibility(selectedChecklist.ChecklistFiles.Any());

            if (missingChecklistFiles?.Count > 0)
            {
                DisplayDownloadPrompt(missingChecklistFiles);
            }
            else
            {
                DisplayResumeRestartPrompt();
            }
        }

        /// <summary>
        /// Restores the saved question index and stage so the user continues where the saved
        /// progress left off.
        /// </summary>
        private void ResumeChecklist(ChecklistTemplateWithQuestions selectedChecklist, ChecklistProgress progress)
        {
            ChecklistProvider.SetActiveChecklist(selectedChecklist);
            ChecklistProvider.SetActiveChecklistIndex(progress.ActiveQuestionIndex);
            PlatformUi.LoadNextChecklistQuestion(ParentContext, progress.NextStage, false);
        }

        /// <summary>
        /// Clears both stored progress records, then picks the first stage in this order:
        /// documents, asset selection, project selection, questions. For example, a template with
        /// files that also requires an asset starts at DocumentList.
        /// </summary>
        private async void RestartChecklist(ChecklistTemplateWithQuestions selectedChecklist)
        {
            ChecklistProvider.DeleteCurrentChecklistProgress(selectedChecklist.ChecklistTemplateId);
            ChecklistProvider.DeleteProgress(selectedChecklist.ChecklistTemplateId);

            ChecklistStages startingStage;

            if (ChecklistProvider.GetDocumentsListHintsVisibility())
            {
                startingStage = ChecklistStages.DocumentList;
            }
            else if (selectedChecklist.RequireAssetSelection)
            {
                startingStage = ChecklistStages.AssetSelection;
            }
            else if (selectedChecklist.RequireProjectSelection) 
            {
                startingStage = ChecklistStages.ProjectSelection;
            }
            else
            {
                startingStage = ChecklistStages.Question;
            }

            PlatformUi.ShowLoader(ParentContext, "Obtaining Location");

            // Ten seconds in milliseconds, matching the ten-second timeout GetDeviceLocationAsync
            // gives the geolocation request.
            var timeout = 10000;
            var getDeviceLocationTask = GetDeviceLocationAsync();
            // Races the location lookup against the timeout; if the delay wins, the lookup keeps
            // running but its result is ignored.
            var completedTask = await Task.WhenAny(getDeviceLocationTask, Task.Delay(timeout));

            if (completedTask == getDeviceLocationTask)
            {
                PlatformUi.HideLoader();

                // Result does not block here because the task has already completed, and
                // GetDeviceLocationAsync turns its exceptions into null.
                var location = getDeviceLocationTask.Result;

                if (location == null)
                {
                    PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location");
                }
                else
                {
                    // New progress starts at question index 0 on the chosen stage and is marked
                    // incomplete.
                    ChecklistProvider.SaveProgress(new ChecklistProgress
                    {
                        ChecklistTemplateId = selectedChecklist.ChecklistTemplateId,
                        ActiveQuestionIndex = 0,
                        NextStage = startingStage,
                        IsComplete = false
                    });

                    ChecklistProvider.SetActiveChecklist(selectedChecklist);
                    ChecklistProvider.SetActiveChecklistIndex(0);

                    // A scanned asset id is looked up among offline assets; no match leaves the
                    // last asset unchanged.
                    if (_scannedBarcode?.AssetId != null)
                    {
                        var asset = AssetProvider.LoadOfflineAll().FirstOrDefault(a => a.Id == _scannedBarcode.AssetId);

                        if (asset != null)
                        {
                            ChecklistProvider.SaveLastAsset(asset);
                        }
                    }

                    // Cleared so the next selection shows the resume or restart prompt again.
                    _scannedBarcode = null;

                    // FinishedDateTimeUtc is left at its default, which
                    // LoadSubmissionRequests_onLoaded treats as not finished.
                    var submissionRequest = new ChecklistSubmissionRequest
                    {
                        OrganisationId = OrganisationProvider.GetCurrentOrganisation().Id,
                        ChecklistTemplateId = selectedChecklist.ChecklistTemplateId,
                        Longitude = location.Longitude,
                        Latitude = location.Latitude,
                        StartedDateTimeUtc = DateTime.UtcNow
                    };

                    ChecklistProvider.SaveSubmissionRequest(submissionRequest);

                    PlatformUi.LoadNextChecklistQuestion(ParentContext, startingStage, false);
                }
            }
            else
            {
                // Reached when the ten-second delay finishes first.
                PlatformUi.HideLoader();
                PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location");
            }
        }
        
        /// <summary>
        /// A failed template load stops both spinners and signs the user out.
        /// </summary>
        private void LoadChecklists_onError(Exception ex)
        {
            _pulChecklists.Refreshing = false;
            _pulNoChecklists.Refreshing = false;

            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Stores the result for barcode lookups, starts the submission request load for the sync
        /// button, then updates the layout, toolbar count and adapter.
        /// </summary>
        protected virtual void LoadChecklists_onLoaded(ChecklistTemplatesVersioned checklists)
        {
            _btnBarcodeScan.Visibility = ViewStates.Visible;

            _checklists = checklists;
            // Runs asynchronously; its callback only decides sync button visibility.
            SharedUi.LoadSubmissionRequests(ParentContext, LoadSubmissionRequests_onError, LoadSubmissionRequests_onLoaded);

            _pulChecklists.Refreshing = false;
            _pulNoChecklists.Refreshing = false;

            // A null result shows the empty layout with a zero count and leaves the adapter
            // unchanged.
            if (checklists == null)
            {
                RenderResult(false, false);
                var landingActivity = (LandingPageActivity)ParentContext;
                landingActivity.ToolbarCount = 0;
                return;
            }

            // An empty template list selects the empty layout.
            RenderResult(checklists.ChecklistTemplates.Count != 0, false);

            var landingPageActivity = (LandingPageActivity)ParentContext;
            landingPageActivity.ToolbarCount = checklists.ChecklistTemplates.Count;

            // Sorting by name replaces the list on the same object held in _checklists, so barcode
            // lookups and adapter positions both use the sorted order.
            checklists.ChecklistTemplates = checklists.ChecklistTemplates.OrderBy(t => t.Name).ToList();

            // The adapter is created once and refreshed in place on later loads.
            if (_lstChecklists.Adapter == null)
            {
                _lstChecklists.Adapter = new ChecklistsListAdapter(ParentContext, checklists.ChecklistTemplates);
            }
            else
            {
                ((ChecklistsListAdapter)_lstChecklists.Adapter).Refresh(checklists.ChecklistTemplates);
            }
        }

        /// <summary>
        /// A failure here signs the user out, like a failed template load.
        /// </summary>
        private void LoadSubmissionRequests_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Shows the sync button when at least one request has a FinishedDateTimeUtc other than the
        /// default DateTime; this method never hides the button.
        /// </summary>
        private void LoadSubmissionRequests_onLoaded(List<ChecklistSubmissionRequest> submissionRequests)
        {
            PlatformUi.HideLoader();
            if (submissionRequests == null || submissionRequests.Count == 0)
            {
                return;
            }

            var defaultDateTime = new DateTime();
            if (submissionRequests.Count(c => c.FinishedDateTimeUtc != defaultDateTime) > 0)
            {
                _btnSync.Visibility = ViewStates.Visible;
            }
        }

        private void LoadChecklists_onCancelled()
        {
            _pulChecklists.Refreshing = false;
            _pulNoChecklists.Refreshing = false;
        }

        /// <summary>
        /// refresh selects which container is visible, the list or the empty one, and isInitialLoad
        /// false makes the empty message TextView visible.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            if (refresh)
            {
                _pulChecklists.Visibility = ViewStates.Visible;
                _pulNoChecklists.Visibility = ViewStates.Gone;
            }
            else
            {
                _pulChecklists.Visibility = ViewStates.Gone;
                _pulNoChecklists.Visibility = ViewStates.Visible;
            }

            _txtNoChecklists.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }

        /// <summary>
        /// Requests a medium-accuracy fix with a ten-second timeout; each failure type shows its
        /// own message titled with the app label and returns null instead of throwing.
        /// </summary>
        private async Task<Location> GetDeviceLocationAsync()
        {
            try
            {
                return await Geolocation.GetLocationAsync(new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10)));
            }
            catch (FeatureNotSupportedException)
            {
                PlatformUi.ShowInformation(ParentContext, "Your device does not support location services required for this feature.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
            catch (FeatureNotEnabledException)
            {
                PlatformUi.ShowInformation(ParentContext, "Ensure you have enabled location services.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
            catch (PermissionException)
            {
                PlatformUi.ShowInformation(ParentContext, "Ensure you have granted the required location permissions. Restart the application to prompt the permission request.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
            catch (Exception)
            {
                PlatformUi.ShowInformation(ParentContext, "Ensure you have granted the required location permissions and have location services enabled. Restart the application to prompt the permission request.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
        }

        /// <summary>
        /// For example, files of 1,572,864 and 524,288 bytes sum to 2,097,152, which divided by
        /// 1,048,576 shows "2 files" and "2.00 MB"; Download calls LoadMissingDocuments, Cancel
        /// does nothing.
        /// </summary>
        private void DisplayDownloadPrompt(List<ChecklistFile> missingChecklistFiles)
        {
            if (missingChecklistFiles == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error while loading checklist documents");
                return;
            }

            var amount = missingChecklistFiles.Count;
            var size = missingChecklistFiles.Sum(item => item.FileSize) / (1024f * 1024f);
            PlatformUi.ShowConfirmation(ParentContext,
                                        $"Allow Download of {amount} files? \nTotal download size is {size:0.00} MB"
                                        /* where 1024 magnitude is used for bytes to megabytes conversion because here bytes is being displayed to users as megabytes. For info, see https://en.wikipedia.org/wiki/Megabyte */,
                                        $"Additional Documents Required for Checklist",
                                        () => LoadMissingDocuments(missingChecklistFiles),
                                        null,
                                        null,
                                        false,
                                        true,
                                        "Download",
                                        "Cancel");
        }

        /// <summary>
        /// Starts the download chain: file URLs, then HTTP contents, then saving into the app data
        /// directory, ending in LoadChecklistDocumentListView_onLoaded.
        /// </summary>
        private void LoadMissingDocuments(List<ChecklistFile> missingChecklistFiles)
        {
            if (missingChecklistFiles == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error while loading checklist documents");
                return;
            }
            // Requests URLs by file id for the current organisation; cancelling only hides the
            // loader.
            SharedUi.LoadChecklistFileURLs(ParentContext,
                                           Connectivity.NetworkAccess == NetworkAccess.Internet,
                                           OrganisationProvider.GetCurrentOrganisation().Id,
                                           missingChecklistFiles.Select(item => item.ChecklistFileId).ToArray(),
                                           LoadDocumentBytes_onError,
                                           LoadChecklistDocumentToHttpContentFromToken,
                                           () => PlatformUi.HideLoader(),
                                           true);
        }

        /// <summary>
        /// Fetches the HTTP content for each URL and passes the list on to be saved under
        /// FileSystem.AppDataDirectory.
        /// </summary>
        private void LoadChecklistDocumentToHttpContentFromToken(List<ChecklistFileUrl> checklistFileUrls)
        {
            SharedUi.LoadHttpContentsOfChecklistFiles(ParentContext,
                                                    Connectivity.NetworkAccess == NetworkAccess.Internet,
                                                    checklistFileUrls,
                                                    LoadDocumentBytes_onError,
                                                    httpContentList =>
                                                    {
                                                        LoadChecklistDocumentToLocalFromHttpToken(httpContentList, FileSystem.AppDataDirectory);
                                                    });
        }

        /// <summary>
        /// Passes the selected checklist's file list along with the downloaded contents so SharedUi
        /// can save them under the given root path.
        /// </summary>
        private void LoadChecklistDocumentToLocalFromHttpToken(List<KeyValuePair<int, System.Net.Http.HttpContent>> httpContentList, string rootFilePath)
        {
            if (_selectedChecklist.ChecklistFiles == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error while loading checklist documents");
                return;
            }

            SharedUi.SaveHttpsContentToPath(ParentContext,
                                Connectivity.NetworkAccess == NetworkAccess.Internet,
                                rootFilePath,
                                httpContentList,
                                _selectedChecklist.ChecklistFiles,
                                LoadDocumentBytes_onError,
                                LoadChecklistDocumentListView_onLoaded);
        }

        /// <summary>
        /// A successful download continues to the resume or restart prompt; otherwise the user is
        /// told and the checklists are reloaded with a forced refresh.
        /// </summary>
        private void LoadChecklistDocumentListView_onLoaded(bool successfulDownload)
        {
            if (successfulDownload && _selectedChecklist != null)
            {
                DisplayResumeRestartPrompt();
            }
            else
            {
                PlatformUi.ShowInformation(this, "Refreshing Checklists", "Error While Loading Checklist Documents");
                RefreshChecklists(true, true);
            }
        }

        /// <summary>
        /// Offers resume only for incomplete saved progress on a selected checklist that was not
        /// reached by a barcode scan; every other case restarts directly.
        /// </summary>
        private void DisplayResumeRestartPrompt()
        {
            if (_existingProgress != null && !_existingProgress.IsComplete && _selectedChecklist != null && _scannedBarcode == null)
            {
                PlatformUi.ShowConfirmation(ParentContext,
                                            $"Would you like to resume or restart?",
                                            $"Checklist In Progress",
                                            () => ResumeChecklist(_selectedChecklist, _existingProgress),
                                            () => RestartChecklist(_selectedChecklist),
                                            null,
                                            false,
                                            false,
                                            "Resume",
                                            "Restart");
            }
            else
            {
                RestartChecklist(_selectedChecklist);
            }
        }

        /// <summary>
        /// Errors in the document chain are logged and the user stays on this screen.
        /// </summary>
        private void LoadDocumentBytes_onError(Exception ex)
        {
            LogExceptionAndContinue(ex);
        }

        /// <summary>
        /// Uses Java reflection on PopupMenu's private mPopup field to call setForceShowIcon(true)
        /// so menu icons are drawn; this depends on that framework field name.
        /// </summary>
        private void ShowChecklistsMenu(View view, GravityFlags flags = GravityFlags.Bottom)
        {
            var popupMenu = new PopupMenu(ParentContext, view, flags);
            var mPopup = popupMenu.Class.GetDeclaredField("mPopup");
            mPopup.Accessible = true;
            var mMenuPopupHelper = mPopup.Get(popupMenu);
            mMenuPopupHelper.Class.GetDeclaredMethod("setForceShowIcon", Java.Lang.Boolean.Type).Invoke(mMenuPopupHelper, true);

            popupMenu.Inflate(Resource.Menu.checklist_popup_menu);

            // Users who cannot manage submissions do not see the view-submissions item.
            if (!UserProvider.CanManageChecklistSubmissions())
            {
                popupMenu.Menu.FindItem(Resource.Id.checklistPopupMenuViewSubmissions).SetVisible(false);
            }

            // Only the view-submissions item has an action; any other item id is ignored.
            popupMenu.MenuItemClick += (s, args) =>
            {
                switch (args.Item.ItemId)
                {
                    case Resource.Id.checklistPopupMenuViewSubmissions:
                        ChecklistsViewSubmissions_Click();
                        break;
                }
            };

            // Resetting on dismiss lets the next long press open a menu again.
            popupMenu.DismissEvent += (o, args) => { _isChecklistMenuVisible = false; };

            popupMenu.Show();
        }

        /// <summary>
        /// Loads the selected template's submissions from Time.HoursInMonth hours ago up to now,
        /// then navigates through LoadChecklistSubmissions_onLoaded.
        /// </summary>
        private void ChecklistsViewSubmissions_Click()
        {
            Logger.LogEvent("ChecklistFrag: Navigate to ChecklistSubmissionReview");

            ChecklistProvider.SetActiveChecklist(_selectedChecklist);
            SharedUi.LoadChecklistSubmissionsByTemplate(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                _selectedChecklist.ChecklistTemplateId,
                DateTime.UtcNow.AddHours(-Time.HoursInMonth), 
                DateTime.UtcNow,
                true,
                LoadChecklistSubmissions_onError,
                LoadChecklistSubmissions_onLoaded,
                PlatformUi.HideLoader,
                true);
        }

        private void LoadChecklistSubmissions_onError(Exception ex)
        {
            ParentContext.LogExceptionAndContinue(ex);
        }

        /// <summary>
        /// With no submissions it navigates at once; otherwise it first loads the templates for the
        /// submissions' template ids, then navigates without using the loaded templates.
        /// </summary>
        protected virtual void LoadChecklistSubmissions_onLoaded(List<ChecklistSubmission> submissions)
        {
            if (submissions == null || submissions.Count <= 0)
            {
                NavigateToChecklistSubmissions();
                return;
            }
            
            var submissionTemplateIds = submissions.Select(s => s.ChecklistTemplateId);
            // Ids are passed in submission order, including duplicates when several submissions
            // share a template.
            var checklistTemplateIds = submissionTemplateIds?.ToArray();

            SharedUi.LoadChecklistsTemplates(
                ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet,
                OrganisationProvider.GetCurrentOrganisation().Id,
                checklistTemplateIds,
                false,
                LoadChecklistSubmissions_onError,
                templates =>
                {
                    NavigateToChecklistSubmissions();
                },
                PlatformUi.HideLoader,
                false);
        }

        /// <summary>
        /// Resets the submission sort to date before opening the submissions screen with no
        /// parameter.
        /// </summary>
        private void NavigateToChecklistSubmissions()
        {
            PlatformUi.HideLoader();

            ChecklistProvider.SetChecklistSubmissionSort(ChecklistSort.Date);

            Logger.LogEvent("ChecklistFrag: Navigate to checklist submissions");

            NavigateTo(typeof(ChecklistSubmissionActivity), null);
        }
        #endregion
    }
}
