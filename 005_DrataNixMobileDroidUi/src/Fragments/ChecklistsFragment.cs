/*
 * Shows the organisation's checklist templates in a pull-to-refresh list and starts or resumes a
 * checklist picked from that list or found by scanning a checklist barcode. Loading, uploading,
 * clearing and document downloads go through SharedUi calls that report back through the onError,
 * onLoaded/onUploaded/onCleared and onCancelled methods below, which stop spinners, hide the
 * loader and update views. Choosing a checklist runs ValidateAndLoadChecklist, which stores the
 * template and any saved progress in fields; DisplayResumeRestartPrompt and RestartChecklist read
 * those fields later, after any missing documents have been downloaded. The sync and barcode
 * buttons belong to the parent activity, so this fragment shows them while it lives and hides them
 * in OnDestroy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using DrataNix.Api.Model;
using DrataNix.Mobile.Api;
using DrataNix.Mobile.Api.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core;
using DrataNix.Mobile.Core.Constants;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Utils;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure.Interfaces.Navigational;
using DrataNix.Mobile.Ui;
using Unity;
using ZXing;
using Organisation = DrataNix.Api.Model.v2.Organisation;
using OrganisationVersions = DrataNix.Api.Model.OrganisationVersions;
using Platform = Xamarin.Essentials.Platform;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    /// <summary>
    /// Gets its services lazily from the Unity container and its toolbar from the hosting
    /// LandingPageActivity, which several methods cast ParentContext to.
    /// </summary>
    public class ChecklistsFragment : Fragment
    {
        #region Private Fields

        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IOrganisationProvider _organisationProvider;
        private IChecklistProvider _checklistProvider;
        private IUserProvider _userProvider;
        private ILogger _logger;
        
        private SwipeRefreshLayout _pulChecklists;
        private SwipeRefreshLayout _pulNoChecklists;
        private TextView _txtNoChecklists;
        private ListView _lstChecklists;
        private ImageButton _btnSync;
        private ImageButton _btnBarcodeScan;

        /// <summary>
        /// Set by OnPause and read by OnResume, so only a return from the background forces a
        /// reload, not the first resume after OnCreateView.
        /// </summary>
        private bool _wasInBackground;

        /// <summary>
        /// The template chosen in ValidateAndLoadChecklist; the download callbacks and
        /// DisplayResumeRestartPrompt read it after the asynchronous steps finish.
        /// </summary>
        private ChecklistTemplateWithQuestions _selectedChecklist;
        /// <summary>
        /// Saved progress for _selectedChecklist, loaded in ValidateAndLoadChecklist; a non-null,
        /// incomplete value lets DisplayResumeRestartPrompt offer Resume.
        /// </summary>
        private ChecklistProgress _existingProgress;
        /// <summary>
        /// The last loaded template set; barcode scans look up the scanned checklist id in it, so a
        /// scan before the first load finishes lands in the "Invalid barcode" path.
        /// </summary>
        private ChecklistTemplatesVersioned _checklists;

        /// <summary>
        /// Set only after a scan has matched a template; RestartChecklist reads its AssetId and
        /// then clears it, and while it is set the resume prompt is skipped.
        /// </summary>
        private ChecklistBarcode _scannedBarcode;
        private IAssetProvider _assetProvider;

        #endregion
        
        protected BaseActivity ParentContext { get; set; }
        /// <summary>
        /// Each service property resolves its interface from the Unity container on first access
        /// and caches it in the matching backing field, so later reads reuse the same instance.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Unity.Container.Resolve<ISharedUi>());
        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());
        public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Unity.Container.Resolve<IOrganisationProvider>());
        public IChecklistProvider ChecklistProvider => _checklistProvider ?? (_checklistProvider = Unity.Container.Resolve<IChecklistProvider>());
        public IUserProvider UserProvider => _userProvider ?? (_userProvider = Unity.Container.Resolve<IUserProvider>());
        public ILogger Logger => _logger ?? (_logger = Unity.Container.Resolve<ILogger>());
        public IAssetProvider AssetProvider => _assetProvider ?? (_assetProvider = Unity.Container.Resolve<IAssetProvider>());
        /// <summary>
        /// Chains to the parameterless constructor so RetainInstance is set on both paths.
        /// </summary>
        public ChecklistsFragment(BaseActivity parentContext) : this()
        {
            ParentContext = parentContext;
        }
        public ChecklistsFragment()
        {
            // With RetainInstance the fragment object survives activity re-creation, so its fields
            // (selected checklist, progress, scanned barcode) persist across configuration
            // changes.
            RetainInstance = true; //  For the object to be retained even with destroy
        }

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // When the fragment was created without a context, the current activity from the
            // CrossCurrentActivity plugin is used and must be a BaseActivity for the casts below.
            if (ParentContext == null) ParentContext = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity as BaseActivity;
            // Xamarin.Essentials needs this Init before the Geolocation and Connectivity calls
            // made later.
            Platform.Init(ParentContext, savedInstanceState);

            // Use this to return your custom view for this Fragment
            var layout = inflater.Inflate(Resource.Layout.ChecklistsFragment, container, false);

            _pulChecklists = layout.FindViewById<SwipeRefreshLayout>(Resource.Id.pul_checklists);
            _pulNoChecklists = layout.FindViewById<SwipeRefreshLayout>(Resource.Id.pul_no_checklists);
            _txtNoChecklists = layout.FindViewById<TextView>(Resource.Id.txt_no_checklists);

            _lstChecklists = _pulChecklists.FindViewById<ListView>(Resource.Id.lst_checklists);

            // The sync and barcode buttons come from the activity's own layout, not from the
            // fragment layout inflated above.
            _btnSync = ParentContext.FindViewById<ImageButton>(Resource.Id.btnSync);
            _btnBarcodeScan = ParentContext.FindViewById<ImageButton>(Resource.Id.btnBarcodeScan);
            
            SetupUi();

            // Initial load uses cached data (forceRefresh false) with the spinner shown.
            RefreshChecklists(false, true, false);

            // Starts a location request early without awaiting it; any failure is reported through
            // the dialogs inside GetDeviceLocationAsync.
            GetDeviceLocationAsync();

            return layout;
        }
        


        #region Lifecycle Overrides

        public override void OnResume()
        {
            base.OnResume();

            // The first resume follows OnCreateView, which has already loaded the list, so only a
            // resume after OnPause forces a refresh.
            if (!_wasInBackground)
            {
                return;
            }

            RefreshChecklists(true, true, false);

            _wasInBackground = false;
        }

        public override void OnPause()
        {
            base.OnPause();

            _wasInBackground = true;
        }
        
        public override void OnDestroy()
        {
            base.OnDestroy();

            // These buttons live on the activity and would stay visible for other screens unless
            // hidden here.
            _btnSync.Visibility = ViewStates.Gone;
            _btnBarcodeScan.Visibility = ViewStates.Gone;
        }

        #endregion

        #region Logic

        /// <summary>
        /// forceRefresh is passed to SharedUi.LoadChecklists; showSpinner turns on both swipe
        /// layouts' refresh indicators; the result arrives in one of the three LoadChecklists_
        /// callbacks.
        /// </summary>
        public void RefreshChecklists(bool forceRefresh, bool showSpinner, bool showLoader)
        {
            // Users without checklist permission get a message and nothing is loaded or shown as
            // refreshing.
            if (!UserProvider.CanCompleteChecklists())
            {
                PlatformUi.ShowInformation(ParentContext, @"You do not have the required permissions to access this feature", "Error");
                return;
            }
            
            if (showSpinner && (!_pulChecklists.Refreshing || !_pulNoChecklists.Refreshing))
            {
                _pulChecklists.Refreshing = true;
                _pulNoChecklists.Refreshing = true;
            }
            // Switches to the list layout while loading; LoadChecklists_onLoaded switches to the
            // empty layout if nothing comes back.
            RenderResult(true, false);

            // The online flag is true only with full internet access, and the current
            // organisation's checklist template version is passed along with it.
            SharedUi.LoadChecklists(
                ParentContext,
                Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                OrganisationProvider.GetCurrentOrganisationInfo().Versions.ChecklistTemplateVersion,
                forceRefresh,
                LoadChecklists_onError,
                LoadChecklists_onLoaded,
                LoadChecklists_onCancelled,
                false);
        }

        protected void LogExceptionAndSignOut(Exception ex)
        {
            ParentContext.LogExceptionAndSignOut(ex);
        }

        protected void LogExceptionAndContinue(Exception ex)
        {
            ParentContext.LogExceptionAndContinue(ex);
        }

        #endregion

        #region SetupUi

        /// <summary>
        /// Wires UI events once per view creation; SetupUi runs from OnCreateView, so each created
        /// view adds its own handlers.
        /// </summary>
        private void SetupUi()
        {
            if (ParentContext == null) ParentContext = Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity as BaseActivity;

            // The organisation name becomes the toolbar title on success; on error the title falls
            // back to "Checklists".
            SharedUi.LoadCurrentOrganisation(
                ParentContext,
                LoadCurrentOrganisation_onError,
                LoadCurrentOrganisation_onSuccess);

            ((LandingPageActivity)ParentContext).ToolbarCount = null;

            // Both pull-to-refresh layouts force a server refresh, so the user can reload from
            // either the list or the empty view.
            _pulChecklists.Refresh += (sender, args) => RefreshChecklists(true, true, false);
            _pulNoChecklists.Refresh += (sender, args) => RefreshChecklists(true, true, false);

            _lstChecklists.ItemClick += lstChecklists_ItemClick;

            _btnSync.Click += btnSync_Click;
            _btnBarcodeScan.Visibility = ViewStates.Visible;
            // Scanning is handed to PlatformUi, which calls OnBarcodeScanResult with the decoded
            // result.
            _btnBarcodeScan.Click += (s, e) =>
                PlatformUi.LaunchBarcodeScanner(ParentContext, OnBarcodeScanResult);
        }

        /// <summary>
        /// Matches a scanned checklist barcode to a loaded template and starts it; every failure
        /// inside the try ends in a short "Invalid barcode" toast.
        /// </summary>
        private void OnBarcodeScanResult(Result result)
        {
            // A cancelled scan or blank text does nothing and shows no toast.
            if (result == null || string.IsNullOrWhiteSpace(result.Text))
            {
                return;
            }

            try
            {
                // If the parser result is not a ChecklistBarcode, the as-cast yields null and the
                // next line throws, which the catch turns into the toast.
                var scannedBarcode = Parser.ProcessBarcodeResult(result.Text, BarcodeTypes.Checklist) as ChecklistBarcode;
                var checklist = _checklists.ChecklistTemplates.FirstOrDefault(ct => ct.ChecklistTemplateId.Equals(scannedBarcode.ChecklistId));

                if(checklist == null)
                    throw new Exception("No valid checklist found");

                // The barcode is kept only after a match, so RestartChecklist can pre-select its
                // asset and DisplayResumeRestartPrompt skips the resume choice.
                _scannedBarcode = scannedBarcode;
                ValidateAndLoadChecklist(checklist);
            }
            catch
            {
                // The toast is posted to the UI thread because the scanner callback's thread is
                // not known here.
                ParentContext.RunOnUiThread(() =>
                {
                    Toast.MakeText(ParentContext, "Invalid barcode", ToastLength.Short).Show();
                });
            }
        }

        #endregion

        #region UI Events

        #region Load current organisation

        /// <summary>
        /// Shows the loaded organisation's name as the toolbar title.
        /// </summary>
        private void LoadCurrentOrganisation_onSuccess(Organisation organisation)
        {
            ((LandingPageActivity)ParentContext).ToolbarTitle = organisation.Name;
        }

        private void LoadCurrentOrganisation_onError(Exception ex)
        {
            ((LandingPageActivity)ParentContext).ToolbarTitle = "Checklists";
            ParentContext?.LogExceptionAndContinue(ex);
        }

        #endregion

        #region UploadPendingChecklists

        /// <summary>
        /// Uploading is only attempted with internet access; offline, the user is told completed
        /// checklists will sync later.
        /// </summary>
        private void btnSync_Click(object sender, EventArgs e)
        {
            if (Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet)
            {
                SharedUi.UploadPendingChecklists(
                    ParentContext,
                    true,
                    UploadPendingChecklists_onError,
                    UploadPendingChecklists_onUploaded,
                    UploadPendingChecklists_onCancelled);
            }
            else
            {
                PlatformUi.ShowInformation(ParentContext, "Completed checklists will sync when online", "Unable To Sync Offline");
            }

        }

        /// <summary>
        /// After a failed upload the error is logged without signing out, and the user may be
        /// offered to clear pending uploads.
        /// </summary>
        private void UploadPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();
            LogExceptionAndContinue(ex);
            CheckForUploadClear();
        }

        /// <summary>
        /// Offers to clear pending uploads, but only while online; offline the pending checklists
        /// are left to retry.
        /// </summary>
        private void CheckForUploadClear()
        {
            if (Xamarin.Essentials.Connectivity.NetworkAccess != Xamarin.Essentials.NetworkAccess.Internet)
            {
                return;
            }

            // Only the confirm action is supplied; declining leaves pending checklists untouched.
            _platformUi.ShowConfirmation(ParentContext, "A compatibility issue may exist. Clear pending uploads?",
                "Error Uploading Checklists", ClearPendingChecklists, null, null, false);
        }

        /// <summary>
        /// Asks SharedUi to clear pending uploads; the result arrives in one of the
        /// ClearPendingChecklists_ callbacks.
        /// </summary>
        private void ClearPendingChecklists()
        {
            SharedUi.ClearPendingChecklists(
                ParentContext,
                true,
                ClearPendingChecklists_onError,
                ClearPendingChecklists_onCleared,
                ClearPendingChecklists_onCancelled);

        }

        private void ClearPendingChecklists_onError(Exception ex)
        {
            PlatformUi.HideLoader();

            PlatformUi.ShowInformation(ParentContext, "Please try again.", "Error While Clearing Pending Uploads");
        }

        /// <summary>
        /// After a successful clear there is nothing left to sync, so the sync button is hidden; on
        /// failure it stays visible.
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
        /// A successful upload hides the sync button; an unsuccessful one leads to the same clear
        /// offer as an upload error.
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
        /// <summary>
        /// Cancelling keeps pending checklists and the sync button for a later attempt.
        /// </summary>
        private void UploadPendingChecklists_onCancelled()
        {
            Logger.LogEvent("CheckFrag: Upload checklists cancelled");
            PlatformUi.HideLoader();

            PlatformUi.ShowInformation(ParentContext, "Upload will be attempted at a later stage", "Sync Cancelled");
        }
        #endregion

        #region lstChecklists_ItemClick

        /// <summary>
        /// The position indexes the adapter's list, which holds the templates in the name order set
        /// in LoadChecklists_onLoaded.
        /// </summary>
        private void lstChecklists_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
        {
            var item = ((ChecklistsListAdapter)_lstChecklists.Adapter).ElementAt(e.Position);

            if (item == null) return;

            ValidateAndLoadChecklist(item);
            
        }

        /// <summary>
        /// Shared by list taps and barcode scans: stores the selection and saved progress, then
        /// either asks to download missing documents or goes straight to the resume/restart choice.
        /// </summary>
        private void ValidateAndLoadChecklist(ChecklistTemplateWithQuestions selectedChecklist)
        {
            //Check if there are un-supported questions. If yes, exit
            if (!ChecklistProvider.AreAllQuestionTypesSupported(selectedChecklist))
            {
                // Stops before anything is stored when the template has a question type this app
                // cannot render.
                PlatformUi.ShowInformation(ParentContext, $"This checklist contains a question type that is currently unsupported. Please check if an update is available.", "Warning");
                return;
            }
            ChecklistProvider.SetActiveChecklist(selectedChecklist);
            _selectedChecklist = selectedChecklist;

            try
            {
                // Progress is loaded now and kept in _existingProgress because the resume/restart
                // prompt may only come after a download.
                _existingProgress = ChecklistProvider.LoadProgress(selectedChecklist.ChecklistTemplateId);

            }
            catch (UserNotAuthenticatedException ex)
            {
                // The dialog's callback hands the exception to the activity's unauthorized handler
                // once the user dismisses it.
                PlatformUi.ShowInformation(
                    this,
                    "You are not authenticated. Please login.",
                    "Error While Loading Progress", () => ParentContext.HandleUnauthorizedException(ex));
                return;
            }

            // Returns the template's files not yet stored on the device; a null result counts as
            // nothing missing and leads to the resume/restart prompt.
            var missingChecklistFiles = SharedUi.GetMissingDocumentsFromChecklistFiles(
                ParentContext, selectedChecklist.ChecklistFiles, false);

            // check if there are documents to view
            ChecklistProvider.SetDocumentsListHintsVisibility(selectedChecklist.ChecklistFiles.Any());

            // With one or more files missing the user is asked to download them before starting.
            if (missingChecklistFiles?.Count > 0)
            {
                //Documents are not offline, display download prompt
                DisplayDownloadPrompt(missingChecklistFiles);
            }
            else
            {
                //All needed documents are available
                DisplayResumeRestartPrompt();
            }
        }

        #region Resume/Restart

        /// <summary>
        /// Continues saved progress at its stored question index and stage without touching
        /// location or the submission request.
        /// </summary>
        private void ResumeChecklist(ChecklistTemplateWithQuestions selectedChecklist, ChecklistProgress progress)
        {
            ChecklistProvider.SetActiveChecklist(selectedChecklist);
            ChecklistProvider.SetActiveChecklistIndex(progress.ActiveQuestionIndex);
            PlatformUi.LoadNextChecklistQuestion(
                ParentContext,
                progress.NextStage);
        }

        /// <summary>
        /// Starts a checklist from scratch: drops old progress, picks the first stage, obtains a
        /// location, saves fresh progress and a submission request, then opens the first stage.
        /// </summary>
        private async void RestartChecklist(ChecklistTemplateWithQuestions selectedChecklist)
        {
            // Old progress is deleted before the location check, so a failed location lookup
            // leaves the checklist with no saved progress.
            ChecklistProvider.DeleteProgress(selectedChecklist.ChecklistTemplateId);

            // Stages are chosen in priority order, e.g. a template with files that also needs an
            // asset starts at DocumentsList, one with no files but needing an asset and a project
            // starts at Asset, and one needing neither and without files starts at Intersection.
            ChecklistStages startingStage;
            //this section cahnged for the checklist enhancement, before the getting the next intesection the user will be shown the document list.
            if (ChecklistProvider.GetDocumentsListHintsVisibility())
            {
                startingStage = ChecklistStages.DocumentsList;
            }
            else if (selectedChecklist.RequireAssetSelection)
            {
                startingStage = ChecklistStages.Asset;
            }
            else if (selectedChecklist.RequireProjectSelection)
            {
                startingStage = ChecklistStages.Project;
            }
            else
            {
                startingStage = ChecklistStages.Intersection;
            }

            PlatformUi.ShowLoader(ParentContext, "Obtaining Location");

            // Races the location request against a 10 second delay; if the delay finishes first
            // the user is told to try again and nothing is saved.
            var timeOut = 10000; //10 seconds

            var locationTask = GetDeviceLocationAsync();
            var delay = Task.Delay(timeOut);

            var task = await Task.WhenAny(locationTask, delay);

            if (task != locationTask)
            {
                PlatformUi.HideLoader();
                PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location");
                return; //timeout
            }

            // The location task has already finished here, so this await only reads its result.
            var location = await locationTask;

            PlatformUi.HideLoader();

            // A null location means GetDeviceLocationAsync already showed an explanatory dialog or
            // no fix was found; the checklist does not start.
            if (location == null)
            {
                PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location");
                return;
            }

            // Fresh progress starts at question index 0 and records the starting stage so a later
            // resume returns there.
            ChecklistProvider.SaveProgress(
                new ChecklistProgress
                {
                    ChecklistTemplateId = selectedChecklist.ChecklistTemplateId,
                    ActiveQuestionIndex = 0,
                    NextStage = startingStage,
                    IsComplete = false
                });

            ChecklistProvider.SetActiveChecklist(selectedChecklist);
            ChecklistProvider.SetActiveChecklistIndex(0);
            

            // When a scanned barcode named an asset, that asset is looked up among offline assets
            // and saved as the last asset; an unknown id is skipped.
            if (_scannedBarcode?.AssetId != null)
            {
                var lastAsset = AssetProvider.LoadOfflineAll().FirstOrDefault(a =>
                    a.Id == _scannedBarcode.AssetId);
                if (lastAsset != null)
                {
                    ChecklistProvider.SaveLastAsset(lastAsset);
                }
            }

            // Cleared so a later start from the list neither reuses the asset nor skips the resume
            // prompt.
            _scannedBarcode = null;

            // Records the organisation, template, device coordinates and the UTC start time for
            // the submission.
            var submissionRequest = new ChecklistSubmissionRequest
            {
                OrganisationId = OrganisationProvider.GetCurrentOrganisation().Id,
                ChecklistTemplateId = selectedChecklist.ChecklistTemplateId,
                Longitude = location.Longitude,
                Latitude = location.Latitude,
                StartedDateTimeUtc = DateTime.UtcNow
            };
            ChecklistProvider.SaveSubmissionRequest(submissionRequest);

            PlatformUi.LoadNextChecklistQuestion(
                ParentContext,
                startingStage);
        }
        #endregion
        #endregion
        #endregion





        #region Load checklist templates

        /// <summary>
        /// A failure loading templates stops both spinners and signs the user out.
        /// </summary>
        private void LoadChecklists_onError(Exception ex)
        {
            _pulChecklists.Refreshing = false;
            _pulNoChecklists.Refreshing = false;
            
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Stores the templates for barcode lookups, starts loading submission requests to decide
        /// on the sync button, then shows either the list or the empty layout.
        /// </summary>
        protected virtual void LoadChecklists_onLoaded(ChecklistTemplatesVersioned checklists)
        {
            _btnBarcodeScan.Visibility = ViewStates.Visible;
            _checklists = checklists;

            // Runs alongside the rendering below; its callback only controls the sync button.
            SharedUi.LoadSubmissionRequests(
                ParentContext,
                LoadSubmissionRequests_onError,
                LoadSubmissionRequests_onLoaded);

            _pulChecklists.Refreshing = false;
            _pulNoChecklists.Refreshing = false;

            // A null result is treated like an empty one: the empty layout shows and the toolbar
            // count is 0.
            if (checklists == null)
            {
                RenderResult(false, false);
                ((LandingPageActivity)ParentContext).ToolbarCount = 0;
                return;
            }

            // Count is taken before sorting; sorting by name sets the order both the list and
            // item-click positions use.
            RenderResult(checklists.ChecklistTemplates.Count != 0, false);
            ((LandingPageActivity)ParentContext).ToolbarCount = checklists.ChecklistTemplates.Count;

            checklists.ChecklistTemplates = checklists.ChecklistTemplates.OrderBy(t => t.Name).ToList();

            // The adapter is created on the first load and refreshed with the new list afterwards,
            // so the ListView keeps a single adapter.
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
        /// A failure loading submission requests signs the user out, like a template load failure.
        /// </summary>
        private void LoadSubmissionRequests_onError(Exception ex)
        {
            LogExceptionAndSignOut(ex);
        }

        /// <summary>
        /// Shows the sync button when at least one submission request has a finished time, e.g. two
        /// requests with one finished gives a count of 1 and the button appears.
        /// </summary>
        private void LoadSubmissionRequests_onLoaded(List<ChecklistSubmissionRequest> submissionRequests)
        {
            if (submissionRequests == null || submissionRequests.Count == 0)
            {
                return;
            }

            // new DateTime() is DateTime.MinValue, the value an unset FinishedDateTimeUtc holds.
            var defaultDateTime = new DateTime();
            if (submissionRequests.Count(c => c.FinishedDateTimeUtc != defaultDateTime) > 0)
            {
                _btnSync.Visibility = ViewStates.Visible;
            }
        }

        #region LoadChecklistTemplates_onCancelled

        /// <summary>
        /// Cancelling only stops the spinners; the list keeps whatever it showed before.
        /// </summary>
        private void LoadChecklists_onCancelled()
        {
            _pulChecklists.Refreshing = false;
            _pulNoChecklists.Refreshing = false;
        }

        #endregion

        #endregion

        /// <summary>
        /// Show the result if the Sync API returns results.
        /// </summary>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            // true shows the list layout and hides the empty layout; false does the reverse.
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

            // Every call here passes false for isInitialLoad, so the empty-state text is set
            // visible each time.
            _txtNoChecklists.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
        }

        
        #region GetDeviceLocationAsync
        /// <summary>
        /// Uses the Essentials Geolocation Sensor to get device location
        /// </summary>
        private async Task<Xamarin.Essentials.Location> GetDeviceLocationAsync()
        {
            // Asks for a medium-accuracy fix with a 10 second timeout; every failure shows a
            // dialog titled with the app's label and returns null.
            try
            {
                var request =
                    new Xamarin.Essentials.GeolocationRequest(Xamarin.Essentials.GeolocationAccuracy.Medium,
                        TimeSpan.FromSeconds(10));
                // Geolocation.GetLocationAsync can also return null when no location is available,
                // which callers treat like a failure.
                var location = await Xamarin.Essentials.Geolocation.GetLocationAsync(request);
                return location;
            }
            catch (Xamarin.Essentials.FeatureNotSupportedException)
            {
                PlatformUi.ShowInformation(
                    ParentContext,
                    $"Your device does not support location services required for this feature.",
                    ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
            catch (Xamarin.Essentials.FeatureNotEnabledException)
            {
                PlatformUi.ShowInformation(
                    ParentContext,
                    $"Ensure you have enabled location services.",
                    ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
            catch (Xamarin.Essentials.PermissionException)
            {
                PlatformUi.ShowInformation(
                    ParentContext,
                    $"Ensure you have granted the required location permissions. Restart the application to prompt the permission request.",
                    ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
            catch (Exception)
            {
                //Unable to get location due to unknown error
                PlatformUi.ShowInformation(
                    ParentContext,
                    $"Ensure you have granted the required location permissions and have location services enabled. Restart the application to prompt the permission request.",
                    ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo));
                return null;
            }
        }

        #endregion

        #region Documents helpers

        /// <summary>
        /// Asks before downloading, showing the file count and total size in MB, e.g. files
        /// totalling 5,242,880 bytes show as 5.00 MB; only Download starts LoadMissingDocuments.
        /// </summary>
        private void DisplayDownloadPrompt(List<ChecklistFile> missingChecklistFiles)
        {
            // error checker here
            if (missingChecklistFiles == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error while loading checklist documents");
                return;
            }

            var documentsCount = missingChecklistFiles.Count;
            // Dividing by 1024f twice converts the byte sum to megabytes as a float for the "0.00"
            // format.
            var fileSize = missingChecklistFiles.Sum(item => item.FileSize) / 1024f / 1024f;
            PlatformUi.ShowConfirmation(
                ParentContext,
                $"Allow Download of {documentsCount } files? \nTotal download size is {fileSize.ToString("0.00")} MB",
                $"Additional Documents Required for Checklist",
                () => LoadMissingDocuments(missingChecklistFiles),
                null,
                null,
                false,
                true,
                "Download", "Cancel"
            );
        }

        /// <summary>
        /// First step of the download chain: requests download URLs for the missing file ids, then
        /// fetches their content and saves it to the app data folder through the following methods.
        /// </summary>
        private void LoadMissingDocuments(List<ChecklistFile> missingChecklistFiles)
        {

            // error checker here
            if (missingChecklistFiles == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error while loading checklist documents");
                return;
            }


            // Only ids are sent; the URLs come back in
            // LoadChecklistDocumentToHttpContentFromToken.
            var fileIds = missingChecklistFiles.Select(item => item.ChecklistFileId).ToArray();

            // The last callback runs on cancel and only hides the loader.
            SharedUi.LoadChecklistFileURLs(
                ParentContext,
                Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                OrganisationProvider.GetCurrentOrganisation().Id,
                fileIds.ToArray(),
                LoadDocumentBytes_onError,
                LoadChecklistDocumentToHttpContentFromToken,
                () => PlatformUi.HideLoader());
        }

        /// <summary>
        /// Second step: fetches the HTTP contents for the returned URLs and passes them on with the
        /// app data directory as the save location.
        /// </summary>
        private void LoadChecklistDocumentToHttpContentFromToken(List<ChecklistFileUrl> checklistFileUrls)
        {
            SharedUi.LoadHttpContentsOfChecklistFiles(
                ParentContext,
                Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                checklistFileUrls,
                LoadDocumentBytes_onError,
                httpContentList =>
                {
                    LoadChecklistDocumentToLocalFromHttpToken(httpContentList,
                        Xamarin.Essentials.FileSystem.AppDataDirectory);
                }
            );
        }


        /// <summary>
        /// Last step: writes the downloaded contents under rootFilePath, passing the selected
        /// template's file list along; completion goes to LoadChecklistDocumentListView_onLoaded.
        /// </summary>
        private void LoadChecklistDocumentToLocalFromHttpToken(
            List<KeyValuePair<int, System.Net.Http.HttpContent>> httpContentList,
            string rootFilePath)
        {
            // Depends on _selectedChecklist set by ValidateAndLoadChecklist before the download
            // began.
            if (_selectedChecklist.ChecklistFiles == null)
            {
                PlatformUi.ShowInformation(this, "Please try again", "Error while loading checklist documents");
                return;
            }

            SharedUi.SaveHttpsContentToPath(
                ParentContext,
                Xamarin.Essentials.Connectivity.NetworkAccess == Xamarin.Essentials.NetworkAccess.Internet,
                rootFilePath,
                httpContentList,
                _selectedChecklist.ChecklistFiles,
                LoadDocumentBytes_onError,
                LoadChecklistDocumentListView_onLoaded
            );
        }

        /// <summary>
        /// After a successful save the checklist continues to the resume/restart choice; otherwise
        /// the user is told and the list is force-refreshed.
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
                RefreshChecklists(true, true, false);
            }
        }

        #endregion


        /// <summary>
        /// Offers Resume only for saved, incomplete progress of the selected template when the
        /// start did not come from a barcode scan; every other case restarts directly.
        /// </summary>
        private void DisplayResumeRestartPrompt()
        {
            // Check for existing progress of the loaded template
            if (_existingProgress != null && !_existingProgress.IsComplete && _selectedChecklist != null && _scannedBarcode==null)
            {
                //If progress existed, display a prompt to prompt Resume/Restart
                PlatformUi.ShowConfirmation(
                    ParentContext, 
                    "Would you like to resume or restart?", 
                    "Checklist In Progress", 
                    () => ResumeChecklist(_selectedChecklist, _existingProgress),
                    () => RestartChecklist(_selectedChecklist),
                    null,
                    false,
                    false,
                    "Resume", "Restart");
            }
            else
            {
                // Also the path for scans, so a scanned asset is always applied to a fresh start.
                RestartChecklist(_selectedChecklist);
            }
        }

        /// <summary>
        /// Shared error callback for all three download steps; it logs and continues, leaving the
        /// user signed in.
        /// </summary>
        private void LoadDocumentBytes_onError(Exception ex)
        {
            LogExceptionAndContinue(ex);
        }

    }
}
