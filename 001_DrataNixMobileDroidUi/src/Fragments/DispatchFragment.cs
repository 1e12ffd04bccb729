/*
 * Displays the dispatch requests for one asset and lets the user move each request through its
 * states using dialogs. OnCreateView finds the views, wires pull-to-refresh and item clicks in
 * SetupUi, then calls RefreshDispatch. RefreshDispatch loads the list synchronously from the
 * provider, queues background updates that mark Assigned requests as Read, and either creates or
 * updates the list adapter. Tapping an item picks a dialog by the request's state, and the
 * dialog's actions call SharedUi state-change methods whose callbacks reload the list. A flag set
 * in OnPause makes OnResume reload only after the screen has been left.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Android.OS;
using Android.Content;
using AndroidX.Fragment.App;
using AndroidX.SwipeRefreshLayout.Widget;
using Android.Graphics;
using Android.Locations;
using Android.Util;
using Android.Views;
using Android.Widget;
using StickyListHeaders;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Droid.Ui.Infrastructure.MapUtilities;
using DrataNix.Mobile.Droid.Ui.Parameters;
using DrataNix.Mobile.Ui;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Common.Models;
using Xamarin.Essentials;
using DrataNix.Mobile.Common.Types;
using Android.Gms.Maps.Model;

namespace DrataNix.Mobile.Droid.Ui.Fragments
{
    public class DispatchFragment : Fragment
    {
        private ISharedUi _sharedUi;
        private IPlatformUi _platformUi;
        private IDispatchProvider _dispatchProvider;
        private TextView _txtDispatchNoRequests;

        private SwipeRefreshLayout _pulDispatchRequests;
        private SwipeRefreshLayout _pulDispatchNoRequests;

        private StickyListHeadersListView _lstDispatchRequests;

        /// <summary>
        /// Set only by the two-argument constructor. If it is null, reading its Id inside
        /// RefreshDispatch's try throws, the exception is logged, and the list renders empty.
        /// </summary>
        private readonly Asset _asset;
        /// <summary>
        /// Set in OnPause and cleared in OnResume, so the first resume after OnCreateView does not
        /// repeat the load that OnCreateView already did.
        /// </summary>
        private bool _wasInBackground;

        /// <summary>
        /// Chains to the parameterless constructor so RetainInstance is set whichever constructor
        /// the fragment is built with.
        /// </summary>
        public DispatchFragment(BaseActivity parentContext, Asset asset) : this()
        {
            ParentContext = parentContext;
            _asset = asset;
        }

        public DispatchFragment()
        {
            // Keeps this instance across configuration changes, so _asset and ParentContext
            // survive a rotation instead of being lost with a recreated fragment.
            RetainInstance = true;
        }

        /// <summary>
        /// Null when the fragment is built through the parameterless constructor; SetupUi fills it
        /// before any dialog or refresh uses it.
        /// </summary>
        protected BaseActivity ParentContext { get; set; }

        /// <summary>
        /// Resolved from the Unity container on first access and cached in the backing field; the
        /// two properties below follow the same pattern.
        /// </summary>
        public ISharedUi SharedUi => _sharedUi ?? (_sharedUi = Unity.Container.Resolve<ISharedUi>());

        public IPlatformUi PlatformUi => _platformUi ?? (_platformUi = Unity.Container.Resolve<IPlatformUi>());

        public IDispatchProvider DispatchProvider => _dispatchProvider ?? (_dispatchProvider = Unity.Container.Resolve<IDispatchProvider>());

        public override View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            // attachToRoot is false because the fragment manager adds the returned view to the
            // container itself.
            var view = inflater.Inflate(Resource.Layout.dispatch_list, container, false);

            _pulDispatchRequests = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulDispatchRequests);
            _pulDispatchNoRequests = view.FindViewById<SwipeRefreshLayout>(Resource.Id.pulDispatchNoRequests);
            _txtDispatchNoRequests = view.FindViewById<TextView>(Resource.Id.txtDispatchNoRequests);
            // The list is looked up inside the requests refresh layout, so it scrolls under that
            // layout's pull-to-refresh gesture.
            _lstDispatchRequests = _pulDispatchRequests.FindViewById<StickyListHeadersListView>(Resource.Id.lstDispatchRequests);

            // Must run before RefreshDispatch, because it may fill ParentContext, which the
            // adapter and error logging use.
            SetupUi();
            RefreshDispatch();
            
            return view;
            
        }

        public override void OnResume()
        {
            base.OnResume();

            // Determine if the user should see the idle timer warning
            SharedUi.EvaluateDispatchDutyTimer(ParentContext,
                Connectivity.NetworkAccess == NetworkAccess.Internet, () =>
                {
                    // Runs when the duty-timer evaluation invokes this action: the provider's
                    // timer is reset and the user is sent back from this screen.
                    DispatchProvider.ResetDutyTimer();
                    ParentContext.OnBackPressed();
                });

            // Skips the reload on a resume that was not preceded by a pause.
            if (!_wasInBackground) return;

            // Posted to the UI thread because RefreshDispatch changes views directly.
            ParentContext.RunOnUiThread(() => { RefreshDispatch(); });

            _wasInBackground = false;
        }

        public override void OnPause()
        {
            base.OnPause();
            _wasInBackground = true;
        }

        public void RefreshDispatch(bool forceRefresh = false)
        {
            // Both spinners are turned on, because the call below may switch which of the two
            // layouts is visible.
            _pulDispatchRequests.Refreshing = true;
            _pulDispatchNoRequests.Refreshing = true;

            // Set the initial load
            RenderResult(true, false);

            // Load this assets dispatch requests
            var dispatchRequests = new List<DispatchRequest>();

            // A failed load is logged and leaves the list empty, so the empty-state layout is
            // shown instead of the exception propagating.
            try
            {
                dispatchRequests = DispatchProvider.LoadAll(_asset.Id);
            }
            catch (Exception ex)
            {
                PlatformUi.LogExceptionAndContinue(ParentContext, ex);
            }

            // any assigned ones need updating to be read
            foreach (var request in dispatchRequests)
            {
                // Only Assigned requests are updated; requests in every other state are left as
                // loaded.
                if (request.DispatchState != DestinationDispatchStateEnum.Assigned)
                    continue;

                // Each update runs on the thread pool and is not awaited. The request objects are
                // not changed locally, so this pass still shows them as Assigned until a later
                // load.
                Task.Run(() =>
                {
                    DispatchProvider.ChangeDispatchState(request.DestinationRequestId, DestinationDispatchStateEnum.Read, false, false, "");
                })
                .ContinueWith((response) =>
                {
                    // A failed update is logged, not rethrown, so one bad request does not stop
                    // the others.
                    if (response.IsFaulted)
                    {
                        PlatformUi.LogExceptionAndContinue(this, response.Exception);
                    }
                }).ConfigureAwait(false);
            }
            // create a new adapter if this is our first time loading/initializing the list
            if (_lstDispatchRequests.Adapter is null || forceRefresh)
            {
                // On first load, or when forced, a new adapter is attached and RefreshDispatch
                // runs again with forceRefresh false. That second pass finds the adapter, reloads
                // from the provider, queues Read updates again for requests still Assigned, then
                // renders and clears the spinners.
                _lstDispatchRequests.Adapter = new DispatchListAdapter(ParentContext, dispatchRequests);
                RefreshDispatch();
                return;
            }

            // mark as loaded to ensure the correct layout is shown
            RenderResult(dispatchRequests.Count > 0, false);

            // Or update the existing adapter
            ((DispatchListAdapter)_lstDispatchRequests.Adapter).Refresh(dispatchRequests);

            // Reached only on the update path; on the create path the recursive call clears the
            // spinners instead.
            _pulDispatchRequests.Refreshing = false;
            _pulDispatchNoRequests.Refreshing = false;

        }

        private void SetupUi()
        {
            // Falls back to the current activity from the plugin. The cast throws
            // InvalidCastException if that activity is not a BaseActivity.
            if (ParentContext is null)
                ParentContext = (BaseActivity)Plugin.CurrentActivity.CrossCurrentActivity.Current.Activity;

            // Both layouts reload the same way, since RenderResult shows only one of them at a
            // time.
            _pulDispatchRequests.Refresh += (sender, args) =>
            {
                ParentContext.RunOnUiThread(() => { RefreshDispatch(); });
            };

            _pulDispatchNoRequests.Refresh += (sender, args) =>
            {
                ParentContext.RunOnUiThread(() => { RefreshDispatch(); });

            };

            _lstDispatchRequests.ItemClick += DispatchList_ItemClick;
        }

        private void DispatchList_ItemClick(Object sender, AdapterView.ItemClickEventArgs e)
        {
            // The tapped position is mapped to a request by enumerating the adapter's items.
            var selectedRequest = ((DispatchListAdapter)_lstDispatchRequests.Adapter).ElementAt(e.Position);

            // On selection, check if we should cancel or confirm a dispatch
            switch (selectedRequest.DispatchState)
            {
                // The first callback opens the accept-or-reject prompt and the second reloads the
                // list.
                case DestinationDispatchStateEnum.Assigned:
                    SharedUi.ReadDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                        selectedRequest.DestinationRequestId, 
                        () => SelectPendingRequestCell(selectedRequest), () => RefreshDispatch());
                    break;

                // Already read, so the read step is skipped and the accept-or-reject prompt opens
                // directly.
                case DestinationDispatchStateEnum.Read:
                    SelectPendingRequestCell(selectedRequest);
                    break;

                // An accepted request can be begun or rejected; no action is passed for the third
                // button.
                case DestinationDispatchStateEnum.Accepted:
                    PlatformUi.ShowConfirmation(ParentContext, "", selectedRequest.Title ?? "",
                        () => BeginRequest(selectedRequest),
                        () => RejectRequest(selectedRequest),
                        null, false, true, "Begin", "Reject",
                        "Maybe");
                    break;

                // A request in progress can be completed, rejected or paused, each choice having
                // its own action.
                case DestinationDispatchStateEnum.InProgress:
                    PlatformUi.ShowConfirmation(ParentContext, "", selectedRequest.Title ?? "",
                        () => CompleteRequest(selectedRequest), () => RejectRequest(selectedRequest),
                        () => PauseRequest(selectedRequest), true, 
                        true, "Mark as Complete", "Reject", "Pause");
                    break;
                // Shows the cancellation reason, and the dialog's action confirms the cancellation
                // through CancelRequest.
                case DestinationDispatchStateEnum.Cancelled:
                    PlatformUi.ShowInformation(ParentContext, selectedRequest.Reason,
                        "Dispatch request cancelled", () => CancelRequest(selectedRequest)
                    );
                    break;
                // Any other state is handled like Assigned.
                default:
                    SharedUi.ReadDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                        selectedRequest.DestinationRequestId, 
                        () => SelectPendingRequestCell(selectedRequest), () => RefreshDispatch());
                    break;
            }
        }

        /// <summary>
        /// Handles the rendering of the fragment based on whether there are any dispatch requests
        /// </summary>
        /// <param name="refresh"> refresh </param>
        /// <param name="isInitialLoad"> isLoaded </param>
        private void RenderResult(bool refresh, bool isInitialLoad)
        {
            // True shows the list layout and false shows the empty-state layout. For example, a
            // load returning 0 requests shows the empty-state layout. Both calls in this file pass
            // false as the second argument, so the no-requests text is set visible each time.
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

        /// <summary>
        /// Cancel, Complete, Pause and Reject-with-reason follow the same pattern: the first
        /// callback reloads through RunOnUiThread and the second reloads directly.
        /// </summary>
        private void CancelRequest(DispatchRequest dispatchRequest)
        {
            SharedUi.CancelDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                dispatchRequest.DestinationRequestId, false,
                () =>
                {
                    ParentContext.RunOnUiThread(() => { RefreshDispatch(); });
                },
                () => RefreshDispatch()
            );
        }

        private void CompleteRequest(DispatchRequest dispatchRequest)
        {
            SharedUi.CompleteDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                dispatchRequest.DestinationRequestId,
                () =>
                {
                    ParentContext.RunOnUiThread(() => { RefreshDispatch(); });
                },
                () => RefreshDispatch()
            );
        }

        private void PauseRequest(DispatchRequest dispatchRequest)
        {
            SharedUi.PauseDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                dispatchRequest.DestinationRequestId,
                () =>
                {
                    ParentContext.RunOnUiThread(() => { RefreshDispatch(); });
                },
                () => RefreshDispatch()
            );
        }

        private void BeginRequest(DispatchRequest dispatchRequest)
        {
            SharedUi.BeginDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                dispatchRequest.DestinationRequestId,
                () =>
                {
                    // After the reload is queued, the map opens at the request's position. The
                    // stored coordinates are divided by 10,000,000 before being passed as latitude
                    // and longitude, so a stored 515000000 becomes 51.5.
                    ParentContext.RunOnUiThread(() => { RefreshDispatch(); });

                    // Build off the event ids and open a link to the map with the directions
                    SharedUi.OpenExternalMapLink(ParentContext, dispatchRequest.Latitude / 10000000.0,
                        dispatchRequest.Longitude / 10000000.0, dispatchRequest.Location);
                },
                () => RefreshDispatch()
            );
        }

        private void RejectRequest(DispatchRequest selectedRequest)
        {
            // Rejection asks for a reason first; Submit passes the entered text to
            // RejectRequest_onReject, and Cancel only reloads the list.
            PlatformUi.ShowInputDialog(ParentContext, selectedRequest.Title ?? "",
                string.Empty, "Reason for rejection", reason => { RejectRequest_onReject(selectedRequest, reason); },
                () => { ParentContext.RunOnUiThread(() => { RefreshDispatch(); }); }, true, true, "Submit", "Cancel"
            );
        }

        private void RejectRequest_onReject(DispatchRequest dispatchRequest, string reason)
        {
            SharedUi.RejectDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                dispatchRequest.DestinationRequestId, reason, false,
                () =>
                {
                    ParentContext.RunOnUiThread(() => { RefreshDispatch(); });
                },
                () => RefreshDispatch()
            );
        }

        /// <summary>
        /// Offers Accept or Reject for a request that has not yet been accepted; no action is
        /// passed for the third button.
        /// </summary>
        private void SelectPendingRequestCell(DispatchRequest selectedRequest)
        {
            PlatformUi.ShowConfirmation(ParentContext, "Accept assigned dispatch?", selectedRequest.Title ?? "",
                () => SelectPendingRequestCell_onAccept(selectedRequest),
                () => RejectRequest(selectedRequest),
                null, false, true, "Accept", "Reject", "Maybe");
        }

        private void SelectPendingRequestCell_onAccept(DispatchRequest dispatchRequest)
        {
            SharedUi.AcceptDispatchRequest(ParentContext, Connectivity.NetworkAccess == NetworkAccess.Internet,
                dispatchRequest.DestinationRequestId,
                () => AcceptDispatchRequest_onLoaded(dispatchRequest),
                () => RefreshDispatch()
            );
        }

        /// <summary>
        /// After acceptance, the list is reloaded and the user is offered to begin the dispatch at
        /// once; choosing Later only reloads the list.
        /// </summary>
        private void AcceptDispatchRequest_onLoaded(DispatchRequest dispatchRequest)
        {
            ParentContext.RunOnUiThread(() => { RefreshDispatch(); });

            PlatformUi.ShowConfirmation(ParentContext, "Begin assigned dispatch now?", dispatchRequest.Title ?? "",
                () => BeginRequest(dispatchRequest),
                () => { ParentContext.RunOnUiThread(() => { RefreshDispatch(); }); },
                null, false, true, "Begin", "Later", "Maybe");
        }
    }
}
