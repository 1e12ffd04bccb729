/*
 * Shows the checklist templates the user may complete, lets them pull to refresh, and starts or
 * resumes a checklist when one is tapped. Loading goes through the shared UI layer with error,
 * loaded and cancelled callbacks. A successful load starts a second load of submission requests,
 * which decides whether the activity's sync button is shown. Starting a checklist from scratch
 * needs a device location within ten seconds; only then are progress and a submission request
 * saved and the first stage opened. Services are resolved lazily from the container, and
 * ParentContext is set before any view work, either by the constructor or from the hosting
 * activity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.Util;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Microsoft.AppCenter.Analytics;
using Plugin.CurrentActivity;
using DrataNix.Api.Model;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Xamarin.Essentials;
using Unity;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
	public class ChecklistsFragment : Fragment
	{
		/// <summary>
		/// Host activity. SetupUi and LoadChecklists_onLoaded cast it to LandingPageActivity to set
		/// the toolbar, so the fragment must be hosted by that activity type or those casts throw.
		/// </summary>
		protected BaseActivity ParentContext { get; set; }

		private ISharedUi _sharedUi;
		/// <summary>
		/// Each service property resolves from the Unity container on first access and caches the
		/// instance in its backing field, so later calls reuse it.
		/// </summary>
		public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());
		private IPlatformUi _platformUi;
		public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
		private IOrganisationProvider _organisationProvider;
		public IOrganisationProvider OrganisationProvider => _organisationProvider ?? (_organisationProvider = Infrastructure.Unity.Container.Resolve<IOrganisationProvider>());
		private IChecklistProvider _checklistProvider;
		public IChecklistProvider ChecklistProvider => _checklistProvider ?? (_checklistProvider = Infrastructure.Unity.Container.Resolve<IChecklistProvider>());
		private IUserProvider _userProvider;
		public IUserProvider UserProvider => _userProvider ?? (_userProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>());

		private SwipeRefreshLayout _pulChecklists;
		private SwipeRefreshLayout _pulNoChecklists;
		private TextView _txtNoChecklists;
		private ListView _lstChecklists;
		private ImageButton _btnSync;

		/// <summary>
		/// Set by OnPause and cleared by OnResume. Because it starts false, the first OnResume
		/// after creation skips the reload that OnCreateView has already started.
		/// </summary>
		private bool _wasInBackground;

		public ChecklistsFragment(BaseActivity parentContext) : this()
		{
			ParentContext = parentContext;
		}

		public ChecklistsFragment()
		{
			// RetainInstance keeps this instance and its fields across activity re-creation, such
			// as a rotation.
			RetainInstance = true;
		}

		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// Covers creation through the parameterless constructor, where no parent was supplied.
			if (ParentContext == null)
			{
				ParentContext = (BaseActivity)Activity;
			}

			// Xamarin.Essentials needs the activity before Connectivity and Geolocation are used
			// below.
			Platform.Init(ParentContext, savedInstanceState);

			var view = inflater.Inflate(Resource.Layout.fragment_checklists, container, false);

			_pulChecklists = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swiprefresh_fragment_checklists_content);
			_pulNoChecklists = view.FindViewById<SwipeRefreshLayout>(Resource.Id.swiprefresh_fragment_checklists_empty);
			_txtNoChecklists = view.FindViewById<TextView>(Resource.Id.textview_popup_checklists_not_found);
			_lstChecklists = _pulChecklists.FindViewById<ListView>(Resource.Id.listview_fragment_checklists_checklists);
			// The sync button belongs to the activity's layout, not to this fragment's view, which
			// is why OnDestroy hides it.
			_btnSync = ParentContext.FindViewById<ImageButton>(Resource.Id.sync_button);

			SetupUi();
			// The first load may use cached templates because forceRefresh is false;
			// pull-to-refresh and returning from the background force a reload.
			RefreshChecklists(forceRefresh: false, showSpinner: true, showLoader: false);
			// The returned task is not awaited, so the location is discarded here. Any location
			// error message is shown as soon as the screen opens, while RestartChecklist requests
			// its own location.
			GetDeviceLocationAsync();

			return view;
		}

		public override void OnResume()
		{
			base.OnResume();

			if (!_wasInBackground)
			{
				return;
			}

			// refresh the checklists when returning from background
			RefreshChecklists(forceRefresh: true, showSpinner: true, showLoader: false);
			_wasInBackground = false;
		}

		public override void OnPause()
		{
			base.OnPause();

			// remember when we are going into the background
			_wasInBackground = true;
		}

		public override void OnDestroy()
		{
			base.OnDestroy();

			// hide sync button
			_btnSync.Visibility = ViewStates.Gone;
		}

		/// <summary>
		/// Checks permission, starts both spinners, shows the list layout, then hands loading to
		/// the shared UI. The outcome arrives through one of the LoadChecklists_ callbacks, and
		/// each of them stops the spinners.
		/// </summary>
		public void RefreshChecklists(bool forceRefresh, bool showSpinner, bool showLoader)
		{
			if (!UserProvider.CanCompleteChecklists())
			{
				// this should not be possible
				PlatformUi.ShowInformation(ParentContext, "You do not have the required permissions to access this feature", "Error", null);
				return;
			}

			if (showSpinner)
			{
				// If either layout is not spinning, both are set, which keeps the two spinners in
				// step.
				if (!_pulChecklists.Refreshing || !_pulNoChecklists.Refreshing)
				{
					_pulChecklists.Refreshing = true;
					_pulNoChecklists.Refreshing = true;
				}
			}

			// Every RenderResult call in this class passes isInitialLoad false, so only the first
			// argument decides which layout is shown.
			RenderResult(true, false);
			// Passes whether internet access is available, the current organisation's checklist
			// template version and forceRefresh on to the shared loader.
			SharedUi.LoadChecklists(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				OrganisationProvider.GetCurrentOrganisationInfo().Versions.ChecklistTemplateVersion,
				forceRefresh,
				LoadChecklists_onError,
				LoadChecklists_onLoaded,
				LoadChecklists_onCancelled
			);
		}

		protected void LogExceptionAndSignOut(Exception ex)
		{
			ParentContext.LogExceptionAndSignOut(ex);
		}

		protected void LogExceptionAndContinue(Exception ex)
		{
			ParentContext.LogExceptionAndContinue(ex);
		}

        #region Private

        private void SetupUi()
		{
			if (ParentContext == null)
			{
				ParentContext = (BaseActivity)CrossCurrentActivity.Current.Activity;
			}

			((LandingPageActivity)ParentContext).ToolbarTitle = "Checklists";
			((LandingPageActivity)ParentContext).ToolbarCount = null;

			// A pull on either layout, the list or the empty view, forces a reload.
			_pulChecklists.Refresh += (sender, args) => { RefreshChecklists(forceRefresh: true, showSpinner: true, showLoader: false); };
			_pulNoChecklists.Refresh += (sender, args) => { RefreshChecklists(forceRefresh: true, showSpinner: true, showLoader: false); };
			_lstChecklists.ItemClick += lstChecklists_ItemClick;
			_btnSync.Click += btnSync_Click;
		}

		/// <summary>
		/// Uploading needs internet access; offline, the user is told that completed checklists
		/// sync later.
		/// </summary>
		private void btnSync_Click(object sender, EventArgs e)
		{
			if (Connectivity.NetworkAccess != NetworkAccess.Internet)
			{
				PlatformUi.ShowInformation(ParentContext, "Completed checklists will sync when online", "Unable To Sync Offline", null);
				return;
			}

			SharedUi.UploadPendingChecklists(
				ParentContext,
				true,
				UploadPendingChecklists_onError,
				UploadPendingChecklists_onUploaded,
				UploadPendingChecklists_onCancelled,
				true
			);
		}

		/// <summary>
		/// Each upload callback hides the loader.
		/// </summary>
		private void UploadPendingChecklists_onError(Exception ex)
		{
			PlatformUi.HideLoader();
			LogExceptionAndContinue(ex);
		}

		private void UploadPendingChecklists_onUploaded(bool success)
		{
			PlatformUi.HideLoader();

			if (success)
			{
				// The button is hidden only on success; after a failure it stays visible so the
				// user can retry.
				_btnSync.Visibility = ViewStates.Gone;
			}

			PlatformUi.ShowInformation(ParentContext, success ? "All pending checklists uploaded" : "Upload will be attempted at a later stage", success ? "Sync Complete" : "Sync Failed", null);
		}

		private void UploadPendingChecklists_onCancelled()
		{
			Analytics.TrackEvent("Upload checklists cancelled");
			PlatformUi.HideLoader();
			PlatformUi.ShowInformation(ParentContext, "Upload will be attempted at a later stage", "Sync Cancelled", null);
		}

		/// <summary>
		/// Looks up the tapped template through the adapter, refuses unsupported question types,
		/// then resumes or restarts based on saved progress.
		/// </summary>
		private void lstChecklists_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			var selectedChecklist = ((ChecklistsListAdapter)_lstChecklists.Adapter).ElementAt(e.Position);
			if (selectedChecklist == null)
			{
				return;
			}

			if (!ChecklistProvider.AreAllQuestionTypesSupported(selectedChecklist))
			{
				PlatformUi.ShowInformation(ParentContext, "This checklist contains a question type that is currently unsupported. Please check if an update is available.", "Warning", null);
				return;
			}

			ChecklistProgress existingProgress;
			try
			{
				// Progress lookup may need an authenticated user. If it does not, the dialog's
				// callback passes the exception to the activity's unauthorized handling.
				existingProgress = ChecklistProvider.LoadProgress(selectedChecklist.ChecklistTemplateId);
			}
			catch (UserNotAuthenticatedException ex)
			{
				PlatformUi.ShowInformation(this, "You are not authenticated. Please login.", "Error While Loading Progress", () =>
				{
					ParentContext.HandleUnauthorizedException(ex);
				});
				return;
			}

			// Only unfinished progress offers a choice; no progress or completed progress starts
			// fresh. The third button has no action.
			if (existingProgress != null && !existingProgress.IsComplete)
			{
				PlatformUi.ShowConfirmation(ParentContext, "Would you like to resume or restart?", "Checklist In Progress", () =>
				{
					ResumeChecklist(selectedChecklist, existingProgress);
				}, () =>
				{
					RestartChecklist(selectedChecklist);
				}, null, false, false, "Resume", "Restart", "Maybe");
			}
			else
			{
				RestartChecklist(selectedChecklist);
			}
		}

		/// <summary>
		/// Restores the saved template and question index, then opens the stage stored with the
		/// progress.
		/// </summary>
		private void ResumeChecklist(ChecklistTemplateWithQuestions selectedChecklist, ChecklistProgress progress)
		{
			ChecklistProvider.SetActiveChecklist(selectedChecklist);
			ChecklistProvider.SetActiveChecklistIndex(progress.ActiveQuestionIndex);
			PlatformUi.LoadNextChecklistQuestion(ParentContext, progress.NextStage, false);
		}

		private async void RestartChecklist(ChecklistTemplateWithQuestions selectedChecklist)
		{
			// Asset selection comes first, then project selection, then questions. Example:
			// RequireAssetSelection false and RequireProjectSelection true give
			// ChecklistStages.Project.
			var nextStage = selectedChecklist.RequireAssetSelection
				? ChecklistStages.Asset
				: selectedChecklist.RequireProjectSelection
					? ChecklistStages.Project
					: ChecklistStages.Questions;

			PlatformUi.ShowLoader(ParentContext, "Obtaining Location");
			// Races the location request against a 10000 ms delay. If the delay wins, the location
			// task keeps running but its result is ignored.
			const int timeout = 10000;
			var locationTask = GetDeviceLocationAsync();
			if (await Task.WhenAny(locationTask, Task.Delay(timeout)) == locationTask)
			{
				PlatformUi.HideLoader();
				// Result does not block here, because WhenAny reported this task as finished.
				var location = locationTask.Result;
				// Null means GetDeviceLocationAsync caught an error, and already showed its
				// message, or no location was returned.
				if (location == null)
				{
					PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location", null);
					return;
				}

				// Progress starts at question 0 with the chosen stage, so a later tap on this
				// template can offer Resume.
				ChecklistProvider.SaveProgress(new ChecklistProgress
				{
					ChecklistTemplateId = selectedChecklist.ChecklistTemplateId,
					ActiveQuestionIndex = 0,
					NextStage = nextStage,
					IsComplete = false
				});

				ChecklistProvider.SetActiveChecklist(selectedChecklist);
				ChecklistProvider.SetActiveChecklistIndex(0);

				// FinishedDateTimeUtc is left at its default, which
				// LoadSubmissionRequests_onLoaded treats as not yet finished.
				var submissionRequest = new ChecklistSubmissionRequest
				{
					OrganisationId = OrganisationProvider.GetCurrentOrganisation().Id,
					ChecklistTemplateId = selectedChecklist.ChecklistTemplateId,
					Longitude = location.Longitude,
					Latitude = location.Latitude,
					StartedDateTimeUtc = DateTime.UtcNow
				};

				ChecklistProvider.SaveSubmissionRequest(submissionRequest);
				PlatformUi.LoadNextChecklistQuestion(ParentContext, nextStage, false);
			}
			else
			{
				PlatformUi.HideLoader();
				PlatformUi.ShowInformation(ParentContext, "Please try again", "Unable To Obtain Location", null);
			}
		}

		/// <summary>
		/// Any load error stops the spinners and signs the user out through the activity.
		/// </summary>
		private void LoadChecklists_onError(Exception ex)
		{
			_pulChecklists.Refreshing = false;
			_pulNoChecklists.Refreshing = false;
			LogExceptionAndSignOut(ex);
		}

		/// <summary>
		/// Starts the submission request load first, then stops the spinners and renders the
		/// templates. A null result shows the empty layout with a toolbar count of 0.
		/// </summary>
		protected virtual void LoadChecklists_onLoaded(ChecklistTemplatesVersioned checklists)
		{
			SharedUi.LoadSubmissionRequests(
				ParentContext,
				LoadSubmissionRequests_onError,
				LoadSubmissionRequests_onLoaded
			);

			_pulChecklists.Refreshing = false;
			_pulNoChecklists.Refreshing = false;

			if (checklists == null)
			{
				RenderResult(false, false);
				((LandingPageActivity)ParentContext).ToolbarCount = 0;
				return;
			}

			RenderResult(checklists.ChecklistTemplates.Count != 0, false);
			((LandingPageActivity)ParentContext).ToolbarCount = checklists.ChecklistTemplates.Count;
			// Templates are sorted by name before binding, so positions in lstChecklists_ItemClick
			// refer to this sorted order.
			checklists.ChecklistTemplates = checklists.ChecklistTemplates.OrderBy(t => t.Name).ToList();
			// The adapter is created on the first load; later loads refresh the same adapter.
			if (_lstChecklists.Adapter == null)
			{
				_lstChecklists.Adapter = new ChecklistsListAdapter(ParentContext, checklists.ChecklistTemplates);
			}
			else
			{
				((ChecklistsListAdapter)_lstChecklists.Adapter).Refresh(checklists.ChecklistTemplates);
			}
		}

		private void LoadSubmissionRequests_onError(Exception ex)
		{
			LogExceptionAndSignOut(ex);
		}

		private void LoadSubmissionRequests_onLoaded(List<ChecklistSubmissionRequest> submissionRequests)
		{
			// With no requests the sync button is left as it is, not hidden.
			if (submissionRequests == null || submissionRequests.Count == 0)
			{
				return;
			}

			var defaultDateTime = default(DateTime);
			// Any request with a non-default finish time counts as pending upload. Example: of two
			// requests, one finished gives a count of 1, so the button is shown.
			if (submissionRequests.Count(c => c.FinishedDateTimeUtc != defaultDateTime) > 0)
			{
				// show sync button
				_btnSync.Visibility = ViewStates.Visible;
			}
		}

		/// <summary>
		/// Cancelling only stops the spinners; the layout stays as RefreshChecklists set it.
		/// </summary>
		private void LoadChecklists_onCancelled()
		{
			_pulChecklists.Refreshing = false;
			_pulNoChecklists.Refreshing = false;
		}

		private void RenderResult(bool refresh, bool isInitialLoad)
		{
			// Which layout should we show based on refresh?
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

			// Should we show a warning about no checklists being available to show?
			_txtNoChecklists.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
		}

		/// <summary>
		/// Asks for a medium-accuracy location with a 10-second timeout. Each caught failure shows
		/// a message titled with the app label and returns null, so callers need only a null check.
		/// </summary>
		private async Task<Location> GetDeviceLocationAsync()
		{
			try
			{
				var geoRequest = new GeolocationRequest(GeolocationAccuracy.Medium, TimeSpan.FromSeconds(10));
				return await Geolocation.GetLocationAsync(geoRequest);
			}
			catch (FeatureNotSupportedException)
			{
				// Handle not supported on device exception
				PlatformUi.ShowInformation(ParentContext, "Your device does not support location services required for this feature.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo), null);
				return null;
			}
			catch (FeatureNotEnabledException)
			{
				// Handle not enabled on device exception
				PlatformUi.ShowInformation(ParentContext, "Ensure you have enabled location services.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo), null);
				return null;
			}
			catch (PermissionException)
			{
				// Handle permission exception
				PlatformUi.ShowInformation(ParentContext, "Ensure you have granted the required location permissions. Restart the application to prompt the permission request.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo), null);
				return null;
			}
			catch (Exception)
			{
				// Unable to get location
				PlatformUi.ShowInformation(ParentContext, "Ensure you have granted the required location permissions and have location services enabled. Restart the application to prompt the permission request.", ParentContext.PackageManager.GetApplicationLabel(ParentContext.ApplicationInfo), null);
				return null;
			}
		}
        #endregion Private
    }
}
