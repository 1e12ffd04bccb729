/*
 * Shows the dispatch requests for one asset in a sticky-header list and lets the driver act on
 * each one according to its state. OnCreateView finds the views, runs SetupUi and then
 * RefreshDispatch. OnPause sets a flag so that the next OnResume reloads the list. RefreshDispatch
 * loads requests through the dispatch provider, marks any Sent request as Read in the background,
 * and switches between the list container and the empty-state container. Item clicks open dialog
 * chains (accept, begin, reject, complete, pause, comment, cancel) whose SharedUi callbacks end by
 * calling RefreshDispatch again, mostly marshalled onto the UI thread through ParentContext.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Android.OS;
using Android.Views;
using Android.Widget;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Plugin.CurrentActivity;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using StickyListHeaders;
using Unity;
using Xamarin.Essentials;
using DispatchRequest = DrataNix.Mobile.Common.Models.DispatchRequest;
using Environment = System.Environment;
using Asset = DrataNix.Mobile.Core.Model.Asset;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
	/// <summary>
	/// Fragment containing any current Dispatch requests for the driver
	/// </summary>
	/// <seealso cref="AndroidX.Fragment.App.Fragment" />
	public class DispatchFragment : Fragment
	{
		#region Private Properties
		/// <summary>
		/// Backing fields for the service properties below, which fill them from the Unity
		/// container on first access.
		/// </summary>
		private ISharedUi _sharedUi;
		private IPlatformUi _platformUi;
		private IDispatchProvider _dispatchProvider;
		/// <summary>
		/// Set only by the two-argument constructor; RefreshDispatch reads its Id as the key for
		/// LoadAll, so the fragment needs to be built with an asset.
		/// </summary>
		private readonly Asset _asset;

		private TextView _txtDispatchNoRequests;
		private SwipeRefreshLayout _pulDispatchRequests;
		private SwipeRefreshLayout _pulDispatchNoRequests;
		private StickyListHeadersListView _lstDispatchRequests;
		/// <summary>
		/// Set in OnPause, then read and cleared in OnResume, so returning to the screen reloads
		/// the list while the first resume right after OnCreateView does not load a second time.
		/// </summary>
		private bool _wasInBackground;
		#endregion

		#region Protected Properties
		protected BaseActivity ParentContext { get; set; }
		#endregion

		#region Public Properties
		/// <summary>
		/// Each service is resolved once and then served from its cached field.
		/// </summary>
		public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>());
		public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>());
		public IDispatchProvider DispatchProvider => _dispatchProvider ?? (_dispatchProvider = Infrastructure.Unity.Container.Resolve<IDispatchProvider>());
		#endregion

		#region Constructors
		public DispatchFragment(BaseActivity parentContext, Asset asset) : this()
		{
			ParentContext = parentContext;
			_asset = asset;
		}

		public DispatchFragment()
		{
			// Retaining the instance keeps fields such as _asset and ParentContext across
			// recreation of the host activity.
			base.RetainInstance = true;
		}
		#endregion Constructors

		#region Public Methods
		/// <summary>
		/// Called to have the fragment instantiate its user interface view.
		/// </summary>
		/// <param name="inflater">The LayoutInflater object that can be used to inflate any views in the fragment.</param>
		/// <param name="container">If non-null, this is the parent view that the fragment's UI should be attached to.The fragment should not add the view itself, but this can be used to generate the LayoutParams of the view.</param>
		/// <param name="savedInstanceState">If non-null, this fragment is being re-constructed from a previous saved state as given here.</param>
		/// <returns>Return the View for the fragment's UI, or null.</returns>
		public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
		{
			// attachToRoot is false because the fragment framework attaches the returned view
			// itself.
			var view = inflater.Inflate(Resource.Layout.fragment_drivers_dispatch, container, false);

			// Get reference to UI components
			_pulDispatchRequests = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulDispatchRequests);
			_pulDispatchNoRequests = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulDispatchNoRequests);
			_txtDispatchNoRequests = view.FindViewById<TextView>(Resource.Id.txtDispatchNoRequests);
			// The list lives inside the pull-to-refresh container, so it is looked up from that
			// view.
			_lstDispatchRequests = _pulDispatchRequests.FindViewById<StickyListHeadersListView>(Resource.Id.lstDispatchRequests);

			// SetupUi must run first because it settles ParentContext, which RefreshDispatch
			// passes to the adapter and the error logger.
			SetupUi();
			RefreshDispatch();

			return view;
		}

		/// <summary>
		/// Called when the fragment is visible to the user and actively running.
		/// </summary>
		public override void OnResume()
		{
			base.OnResume();
			// Re-evaluated on every resume with the current online state; the callback sends the
			// user back out of the screen.
			SharedUi.EvaluateDispatchDutyTimer(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, () => ParentContext.OnBackPressed());

			// Returns early unless OnPause ran since the last resume.
			if (!_wasInBackground) return;
			ParentContext.RunOnUiThread(() => RefreshDispatch());
			_wasInBackground = false;
		}

		/// <summary>
		/// Called when the Fragment is no longer resumed.
		/// </summary>
		public override void OnPause()
		{
			base.OnPause();
			_wasInBackground = true;
		}
		#endregion

		#region Private Methods
		/// <summary>
		/// Setter for component values to display on screen
		/// </summary>
		private void SetupUi()
		{
			// A retained instance may hold an earlier activity from its constructor, so the
			// attached Activity replaces it whenever there is one; the current-activity plugin is
			// used only when nothing else is available.
			if (Activity != null || ParentContext == null)
				ParentContext = (BaseActivity)(Activity ?? CrossCurrentActivity.Current.Activity);


			// Both containers trigger the same reload, and RenderResult keeps only one of them
			// visible at a time.
			_pulDispatchRequests.Refresh += (object sender, EventArgs args) =>
			{
				ParentContext.RunOnUiThread(() => RefreshDispatch());
			};

			_pulDispatchNoRequests.Refresh += (object sender, EventArgs args) =>
			{
				ParentContext.RunOnUiThread(() => RefreshDispatch());
			};

			_lstDispatchRequests.ItemClick += DispatchList_ItemClick;
		}

		/// <summary>
		/// Refreshes any current Dispatch Requests
		/// </summary>
		/// <param name="forceRefresh">if set to <c>true</c> [force refresh].</param>
		public void RefreshDispatch(bool forceRefresh = false)
		{
			// Both spinners start and the list container is shown while loading; the else branch
			// below switches the spinners off again.
			_pulDispatchRequests.Refreshing = true;
			_pulDispatchNoRequests.Refreshing = true;

			RenderResult(true, false);

			// Starts empty so that a failed load is logged and then rendered as the empty state
			// instead of ending the method.
			var requests = new List<DispatchRequest>();

			try
			{
				requests = DispatchProvider.LoadAll(_asset.Id);
			}
			catch (Exception exception)
			{
				PlatformUi.LogExceptionAndContinue(ParentContext, exception);
			}


			// Sent requests are moved to Read through the provider in fire-and-forget tasks;
			// faults are only logged in the continuation, and the request objects in this list are
			// not changed here.
			foreach (var request in requests)
			{
				if (request.DispatchState == DestinationDispatchStateEnum.Sent)
				{
					Task.Run(() => DispatchProvider.ChangeDispatchState(request.DestinationRequestId, DestinationDispatchStateEnum.Read, shouldDeleteOnSuccess: false, isLoggingOut: false, string.Empty)).ContinueWith(response =>
					{
						if (response.IsFaulted)
						{
							PlatformUi.LogExceptionAndContinue(this, response.Exception);
						}
					}).ConfigureAwait(false);
				}
			}

			// The first load or a forced one builds a new adapter and then calls itself with
			// forceRefresh false, which takes the else branch: it loads again, sets visibility and
			// stops the spinners. On the first call this means the load and the Sent-to-Read pass
			// run twice.
			if (_lstDispatchRequests.Adapter == null || forceRefresh)
			{
				_lstDispatchRequests.Adapter = new DispatchListAdapter(ParentContext, requests);
				RefreshDispatch();
			}
			else
			{
				// The list container shows only when something was loaded; with 0 requests the
				// empty container and its text are shown instead.
				RenderResult(requests.Count > 0, false);
				((DispatchListAdapter)_lstDispatchRequests.Adapter).Refresh(requests);
				_pulDispatchRequests.Refreshing = false;
				_pulDispatchNoRequests.Refreshing = false;
			}
		}

		/// <summary>
		/// Handles clicks on any Dispatch request item from the list. Triggers methods based off Driver response.
		/// </summary>
		/// <param name="sender">The sender.</param>
		/// <param name="e">The <see cref="AdapterView.ItemClickEventArgs"/> instance containing the event data.</param>
		private void DispatchList_ItemClick(object sender, AdapterView.ItemClickEventArgs e)
		{
			// Get the item in the list
			var adapter = (DispatchListAdapter)_lstDispatchRequests.Adapter;
			// The click position indexes the adapter's current items.
			var selectedRequest = adapter.ElementAt(e.Position);

			// The request's state decides which dialog is offered.
			switch (selectedRequest.DispatchState)
			{
				case DestinationDispatchStateEnum.Sent:
					// A Sent request is marked read through SharedUi first; on success the accept
					// prompt follows, and on the other callback the list reloads.
					SharedUi.ReadDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, selectedRequest.DestinationRequestId, () => SelectPendingRequestCell(selectedRequest), () => RefreshDispatch());
					break;
				case DestinationDispatchStateEnum.Read:
					SelectPendingRequestCell(selectedRequest);
					break;

				case DestinationDispatchStateEnum.Accepted:
					// The positive, negative and neutral callbacks map to Begin, Reject and Send
					// Comment.
					PlatformUi.ShowConfirmation(ParentContext, string.Empty, selectedRequest.Title ?? "", () => BeginRequest(selectedRequest), () => RejectRequest(selectedRequest), () => SendComment(selectedRequest), showNeutralOption: true, yesOption: "Begin", noOption: "Reject", neutralOption: "Send Comment");
					break;

				case DestinationDispatchStateEnum.InProgress:
					// Here they map to Mark as Complete, Reject and a second menu with Pause and
					// Send Comment.
					PlatformUi.ShowConfirmation(ParentContext, string.Empty, selectedRequest.Title ?? "", () => CompleteRequest(selectedRequest), () => RejectRequest(selectedRequest), () => ShowMoreOptions(selectedRequest), showNeutralOption: true, yesOption: "Mark as Complete", noOption: "Reject", neutralOption: "More");
					break;

				case DestinationDispatchStateEnum.Cancelled:
					// Shows the cancellation reason; dismissing the dialog goes on to
					// CancelRequest.
					PlatformUi.ShowInformation(ParentContext, selectedRequest.Reason, "Dispatch request cancelled", () => CancelRequest(selectedRequest));
					break;
				
				// Read any new request, even if it has been responded to
				default:
					// Every other state takes the same read-then-accept path as Sent.
					SharedUi.ReadDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet, selectedRequest.DestinationRequestId, () => SelectPendingRequestCell(selectedRequest), () => RefreshDispatch());
					break;
			}
		}

		/// <summary>
		/// refresh picks which container is visible (true shows the list), and isInitialLoad hides
		/// the no-requests text; every call in this class passes false for it, so the text stays
		/// visible.
		/// </summary>
		private void RenderResult(bool refresh, bool isInitialLoad)
		{
			if (refresh)
			{
				_pulDispatchRequests.Visibility = ViewStates.Visible;
				_pulDispatchNoRequests.Visibility = ViewStates.Gone;
			}
			else
			{
				_pulDispatchRequests.Visibility = ViewStates.Gone;
				_pulDispatchNoRequests.Visibility = ViewStates.Visible;
			}
			_txtDispatchNoRequests.Visibility = isInitialLoad ? ViewStates.Gone : ViewStates.Visible;
		}

		private void CancelRequest(DispatchRequest dispatchRequest)
		{
			// Cancelling is not forced; success reloads on the UI thread, while the error callback
			// calls RefreshDispatch directly.
			SharedUi.CancelDispatchRequest(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				dispatchRequest.DestinationRequestId,
				shouldForceCancel: false,
				onLoaded: () => ParentContext.RunOnUiThread(() => RefreshDispatch()),
				onError: () => RefreshDispatch(),
				onCancelled: null
			);
		}

		private void CompleteRequest(DispatchRequest dispatchRequest)
		{
			// The unnamed callback is the success path and reloads on the UI thread.
			SharedUi.CompleteDispatchRequest(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				dispatchRequest.DestinationRequestId,
				() => ParentContext.RunOnUiThread(() => RefreshDispatch()),
				onError: () => RefreshDispatch()
			);
		}

		private void PauseRequest(DispatchRequest dispatchRequest)
		{
			SharedUi.PauseDispatchRequest(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				dispatchRequest.DestinationRequestId,
				onLoaded: () => ParentContext.RunOnUiThread(() => RefreshDispatch()),
				onError: () => RefreshDispatch()
			);
		}

		private void ShowMoreOptions(DispatchRequest dispatchRequest)
		{
			// The two callbacks are bound to Pause and Send Comment; no callback is passed for the
			// neutral button.
			PlatformUi.ShowConfirmation(
				ParentContext,
				string.Empty,
				dispatchRequest.Title ?? "",
				() => PauseRequest(dispatchRequest),
				() => SendComment(dispatchRequest),
				showNeutralOption: true,
				yesOption: "Pause", noOption: "Send Comment", neutralOption: "Maybe"
			);
		}

		private void BeginRequest(DispatchRequest dispatchRequest)
		{
			SharedUi.BeginDispatchRequest(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				dispatchRequest.DestinationRequestId,
				() =>
				{
					ParentContext.RunOnUiThread(() => RefreshDispatch());
					// Coordinates are stored as integers scaled by 10,000,000, so a stored
					// latitude of 515000000 becomes 51.5 degrees before the map link opens.
					SharedUi.OpenExternalMapLink(
						ParentContext,
						(double)dispatchRequest.Latitude / (double)10000000,
						(double)dispatchRequest.Longitude / (double)10000000,
						dispatchRequest.Location);
				},
				onError: () => RefreshDispatch()
			);
		}

		private void RejectRequest(DispatchRequest selectedRequest)
		{
			// Submitting passes the typed reason on to RejectRequest_onReject, and cancelling only
			// reloads the list.
			PlatformUi.ShowInputDialog(
				ParentContext,
				selectedRequest.Title ?? "",
				string.Empty,
				"Reason for rejection",
				(reason) => RejectRequest_onReject(selectedRequest, reason),
				showCancelButton: true,
				yesOption: "Submit",
				noOption: "Cancel",
				denyCallback: () => ParentContext.RunOnUiThread(() => RefreshDispatch()));
		}

		private void RejectRequest_onReject(DispatchRequest dispatchRequest, string reason)
		{
			// The rejection is not forced, and the entered reason is sent along with the request
			// id.
			SharedUi.RejectDispatchRequest(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				dispatchRequest.DestinationRequestId,
				reason,
				shouldForceRejection: false,
				onLoaded: () => ParentContext.RunOnUiThread(() => RefreshDispatch()),
				onError: () => RefreshDispatch()
			);
		}

		private void SelectPendingRequestCell(DispatchRequest selectedRequest)
		{
			// The two callbacks cover Accept and Reject; the neutral button gets no callback here.
			PlatformUi.ShowConfirmation(
				ParentContext,
				"Accept assigned dispatch?",
				selectedRequest.Title ?? "",
				() => SelectPendingRequestCell_onAccept(selectedRequest),
				() => RejectRequest(selectedRequest),
				showNeutralOption: true,
				yesOption: "Accept", noOption: "Reject", neutralOption: "Maybe"
			);
		}

		private void SelectPendingRequestCell_onAccept(DispatchRequest dispatchRequest)
		{
			// On success the follow-up begin prompt is shown, and the other callback reloads the
			// list.
			SharedUi.AcceptDispatchRequest(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				dispatchRequest.DestinationRequestId,
				() => AcceptDispatchRequest_onLoaded(dispatchRequest),
				() => RefreshDispatch()
			);
		}

		private void AcceptDispatchRequest_onLoaded(DispatchRequest dispatchRequest)
		{
			// The list reloads first, and the driver is then asked whether to begin now; Later
			// only reloads again.
			ParentContext.RunOnUiThread(() => RefreshDispatch());
			PlatformUi.ShowConfirmation(
				ParentContext,
				"Begin assigned dispatch now?",
				dispatchRequest.Title ?? "",
				() => BeginRequest(dispatchRequest),
				() => ParentContext.RunOnUiThread(() => RefreshDispatch()),
				showNeutralOption: true,
				yesOption: "Begin", noOption: "Later", neutralOption: "Maybe"
			);
		}

		/// <summary>
		/// Shows dialog box asking for input
		/// </summary>
		/// <param name="selectedRequest">The selected request.</param>
		private void SendComment(DispatchRequest selectedRequest)
		{
			// Reads the field directly instead of the property, so it depends on PlatformUi having
			// been resolved earlier.
			_platformUi.ShowInputDialog(
				ParentContext,
				selectedRequest.Title ?? "",
				string.Empty,
				"Comment for dispatch manager",
				(comment) => SendComment_onSubmitComment(selectedRequest, comment),
				showCancelButton: true,
				yesOption: "Submit",
				noOption: "Cancel"
			);
		}

		/// <summary>
		/// Sends comment text to web to be sent to dispatch manager
		/// </summary>
		/// <param name="dispatchRequest">The dispatch request.</param>
		/// <param name="comment">The comment.</param>
		private void SendComment_onSubmitComment(DispatchRequest dispatchRequest, string comment)
		{
			// The comment travels in the request's Reason field, which overwrites the value held
			// by the clicked adapter item.
			dispatchRequest.Reason = comment;
			// Both the success callback and the error callback reload the list on the UI thread.
			_sharedUi.SendDispatchComment(
				ParentContext,
				Connectivity.NetworkAccess == NetworkAccess.Internet,
				dispatchRequest,
				() => ParentContext.RunOnUiThread(() => RefreshDispatch()),
				() => ParentContext.RunOnUiThread(() => RefreshDispatch()));
		}
		#endregion
	}
}
