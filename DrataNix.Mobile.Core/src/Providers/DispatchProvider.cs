/*
 * Manages the signed-in user's destination-dispatch duty for one asset and the dispatch requests
 * held on the device for it. Duty status, duty start time and the chosen asset id live in per-user
 * string storage. Requests are stored per user, asset and organisation through the dispatch
 * request client and kept in step with the server through the dispatch service. Logging on records
 * the asset and starts the duty timer, and notifications add or cancel local requests.
 * ChangeDispatchState sends a state to the server and then saves or deletes the local copy
 * according to the reply, and logging off rejects open requests before posting the logoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;
using Asset = DrataNix.Mobile.Core.Model.Asset;

namespace DrataNix.Mobile.Core.Providers
{
    public class DispatchProvider : BaseProvider, IDispatchProvider
    {
        private readonly IDispatchRequestClient _dispatchRequestClient;
        private readonly IStringClient _stringClient;
        private readonly IUserProvider _userProvider;
        private readonly IAssetProvider _assetProvider;
        private readonly IOrganisationProvider _organisationProvider;
        private readonly IDispatchService _dispatchService;
        /// <summary>
        /// In-memory copy of the duty asset. GetTargetAsset fills it from the stored asset id when
        /// it is empty, and SetTargetAsset sets both the copy and the stored id.
        /// </summary>
        private Asset _assetForDuty;

        public DispatchProvider(IDispatchRequestClient dispatchRequestClient, IUserProvider userProvider,
            IStringClient stringClient, IAssetProvider assetProvider, IOrganisationProvider organisationProvider,
            IDispatchService dispatchService, ILogger logger) : base(logger)
        {
            _dispatchRequestClient = dispatchRequestClient;
            _userProvider = userProvider;
            _stringClient = stringClient;
            _assetProvider = assetProvider;
            _organisationProvider = organisationProvider;
            _dispatchService = dispatchService;
        }

        /// <summary>
        /// Finds one of the requests stored for the asset by its destination request id, returning
        /// null when none matches. It inherits every check and exception of LoadAll.
        /// </summary>
        public DispatchRequest Load(int assetId, int destinationRequestId, bool isLoadingOnLogOut = false)
        {
            return LoadAll(assetId, isLoadingOnLogOut).FirstOrDefault(d =>
                d.DestinationRequestId == destinationRequestId);
        }

        public List<DispatchRequest> LoadAll(int assetId, bool isLoadingOnLogOut = false)
        {
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            // During logoff the organisation check is skipped so stored requests can still be read
            // and cleared.
            if (!isLoadingOnLogOut && !_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new System.Exception("No organisation has been selected");
            }

            var organisation = (Organisation) _organisationProvider.GetCurrentOrganisation();
            return _dispatchRequestClient.LoadAll(_userProvider.GetAuthenticatedUser().Id, assetId, organisation.Id);
        }

        /// <summary>
        /// Each failed precondition first calls LogOffDuty(false) and then throws. That call ends
        /// any earlier duty session and rejects its local requests without posting a logoff to the
        /// server.
        /// </summary>
        public void LogOnForDuty(int assetId)
        {
            if (!_userProvider.IsAuthenticated())
            {
                LogOffDuty(false);
                throw new UserNotAuthenticatedException("Unable to log on for dispatch duty");
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                LogOffDuty(false);
                throw new System.Exception("No organisation has been selected");
            }

            // The asset must be among those the asset provider returns; otherwise logging on is
            // refused.
            if (_assetProvider.LoadAll().FirstOrDefault(a => a.Id == assetId) == null)
            {
                LogOffDuty(false);
                throw new System.Exception("User cannot access asset for dispatch");
            }

            try
            {
                _dispatchService.LogOnForDuty(((Organisation) _organisationProvider.GetCurrentOrganisation()).Id,
                    assetId, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());

                SetTargetAsset(assetId);

                // The timer restarts only on a move from off duty to on duty. Logging on again
                // while already on duty keeps the original start time that EvaluateDutyTimer
                // measures against.
                if (!IsUserLoggedOnForDuty())
                {
                    SetUserIsLoggedOnForDuty(true);
                    ResetDutyTimer();
                }

                Logger.LogEvent("DispProv: Log on for destination dispatch");
            }
            catch (Exception ex)
            {
                // check if the user was already logged off prior to deleting requests
                if (!IsUserLoggedOnForDuty())
                {
                    // Requests for this asset are removed from the device because the user is not
                    // on duty. Passing true skips the organisation check in LoadAll.
                    var dispatchRequests = LoadAll(assetId, true);
                    foreach (var dispatchRequest in dispatchRequests)
                    {
                        _dispatchRequestClient.Delete(_userProvider.GetAuthenticatedUser().Id, assetId,
                            ((Organisation) _organisationProvider.GetCurrentOrganisation()).Id,
                            dispatchRequest.DestinationRequestId);
                    }
                }

                throw ex;
            }
        }

        /// <summary>
        /// Returns at once when the user is not on duty, so repeated calls do nothing. With
        /// shouldPostLogOff false the local cleanup still runs but the server is not told.
        /// </summary>
        public void LogOffDuty(bool shouldPostLogOff = true)
        {
            if (!IsUserLoggedOnForDuty())
            {
                return;
            }

            // The flag is cleared before the asset check, so it stays cleared even when that check
            // throws.
            SetUserIsLoggedOnForDuty(false);

            if (GetTargetAsset() == null)
            {
                throw new Exception("No asset to log off for duty");
            }

            var dispatchRequests = LoadAll(_assetForDuty.Id, true);
            foreach (var dispatchRequest in dispatchRequests)
            {
                // Already cancelled requests are only deleted locally, because ChangeDispatchState
                // deletes on Cancelled without calling the server. Every other request is sent as
                // Rejected with a reason. isLoggingOut makes a refusal from the server delete the
                // local copy instead of throwing.
                if (dispatchRequest.DispatchState == DestinationDispatchStateEnum.Cancelled)
                {
                    ChangeDispatchState(dispatchRequest.DestinationRequestId, DestinationDispatchStateEnum.Cancelled,
                        true, true);
                }
                else
                {
                    ChangeDispatchState(dispatchRequest.DestinationRequestId, DestinationDispatchStateEnum.Rejected,
                        true, true, "User logged off duty");
                }
            }

            if (!shouldPostLogOff)
            {
                return;
            }

            if (!_dispatchService.LogOffDuty(((Organisation) _organisationProvider.GetCurrentOrganisation()).Id,
                _assetForDuty.Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl()))
            {
                throw new System.Exception("Could not post logoff for dispatch");
            }

            Logger.LogEvent("DispProv: Log off from destination dispatch");
        }

        public bool IsUserLoggedOnForDuty()
        {
            if (!_userProvider.IsAuthenticated())
            {
                return false;
            }

            var loggedOn = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id,
                StorageKeys.DispatchUserIsLoggedOn);
            // SetUserIsLoggedOnForDuty writes bool.ToString(), so the stored text is "True" or
            // "False" and only "True" counts as on duty.
            return loggedOn == true.ToString();
        }

        /// <summary>
        /// Returns true once more than 12 hours have passed since the stored duty start. It returns
        /// false when nobody is signed in, when no time is stored or when the stored text does not
        /// parse.
        /// </summary>
        public bool EvaluateDutyTimer()
        {
            if (!_userProvider.IsAuthenticated())
            {
                return false;
            }

            var dutyTimerString = _stringClient.Load(_userProvider.GetAuthenticatedUser().Id,
                StorageKeys.DispatchDutyTimer);
            if (dutyTimerString == null)
            {
                return false;
            }

            DateTime? dutyTimer = DateTime.TryParse(dutyTimerString, out var time) ? time : (DateTime?) null;
            if (!dutyTimer.HasValue)
            {
                return false;
            }

            // Example: a stored start of 08:00 gives a limit of 20:00. At 20:01 the comparison is
            // positive and true is returned; at exactly 20:00 it is zero and false is returned.
            if (DateTime.Compare(DateTime.UtcNow, dutyTimer.Value.AddHours(12)) > 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stores a request announced by a notification and then reports it to the server as Sent.
        /// A request already on the device is left untouched, so a repeated notification is
        /// ignored.
        /// </summary>
        public void RegisterNewDispatchRequest(Notification notification)
        {
            // The null-conditional lets a null notification reach this comparison without a
            // NullReferenceException. The notification must belong to the signed-in user.
            if (!_userProvider.IsAuthenticated() || _userProvider.GetAuthenticatedUser().Id != notification?.UserId)
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new System.Exception("No organisation has been selected");
            }

            if (notification == null || !notification.AssetId.HasValue || !notification.DestinationDispatchRequestId.HasValue)
            {
                throw new System.Exception("Dispatch request is incomplete");
            }

            var dispatchRequest = Load(notification.AssetId.Value, notification.DestinationDispatchRequestId.Value);
            if (dispatchRequest != null)
            {
                return;
            }

            SaveDispatchRequest(NewRequestFromNotification(notification));
            Logger.LogEvent("DispProv: Register new dispatch request on device");

            // The state change runs on a task that is not awaited. This method therefore returns
            // before the server is told, and an exception from that task does not reach the
            // caller.
            Task.Run(() =>
                    ChangeDispatchState(notification.DestinationDispatchRequestId.Value,
                        DestinationDispatchStateEnum.Sent)).
                ConfigureAwait(false);
        }

        /// <summary>
        /// Marks a request as Cancelled on the device, creating it in that state when no copy is
        /// stored yet. The log entry below is written only when an existing copy was updated.
        /// </summary>
        public void RegisterCancelledDispatchRequest(Notification notification)
        {
            if (!_userProvider.IsAuthenticated() || _userProvider.GetAuthenticatedUser().Id != notification?.UserId)
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new System.Exception("No organisation has been selected");
            }

            if (notification == null || !notification.AssetId.HasValue || !notification.DestinationDispatchRequestId.HasValue)
            {
                throw new Exception("Dispatch request is incomplete");
            }

            var dispatchRequest = Load(notification.AssetId.Value, notification.DestinationDispatchRequestId.Value);
            if (dispatchRequest == null)
            {
                var newRequest = NewRequestFromNotification(notification);
                newRequest.DispatchState = DestinationDispatchStateEnum.Cancelled;
                SaveDispatchRequest(newRequest);
                return;
            }
            else
            {
                dispatchRequest.Reason = notification.DestinationDispatchReason;
                dispatchRequest.DispatchState = DestinationDispatchStateEnum.Cancelled;
                SaveDispatchRequest(dispatchRequest);
            }

            Logger.LogEvent("DispProv: Register remotely cancelled dispatch request");
        }

        /// <summary>
        /// Sends a new state for a stored request to the server and reconciles the local copy with
        /// the reply. A Cancelled target only deletes the local copy. isLoggingOut turns most
        /// refusals into a silent local delete instead of an exception. shouldDeleteOnSuccess
        /// decides whether a null reply deletes or saves the local copy.
        /// </summary>
        public void ChangeDispatchState(int dispatchRequestId, DestinationDispatchStateEnum newDispatchState,
            bool shouldDeleteOnSuccess = false, bool isLoggingOut = false, string reason = "")
        {   
            if (!_userProvider.IsAuthenticated())
            {
                throw new UserNotAuthenticatedException();
            }

            if (!_organisationProvider.HasOrganisationBeenSelected())
            {
                throw new System.Exception("Incorrect user organisation");
            }

            if (GetTargetAsset() == null)
            {
                throw new System.Exception("No asset for dispatch request");
            }

            // Requests are looked up under the duty asset, so a request stored under another asset
            // is reported as not valid.
            var existingDispatchRequest = Load(_assetForDuty.Id, dispatchRequestId);
            if (existingDispatchRequest == null)
            {
                throw new System.Exception("This dispatch request is not valid. Contact your dispatch request manager for more information.");
            }

            // Captured before the object is changed below, so later comparisons with the server
            // reply use the state stored before this call rather than newDispatchState.
            var existingDispatchState = existingDispatchRequest.DispatchState;
            // Accepting an already accepted request without a reason does nothing and makes no
            // server call.
            if (existingDispatchState == DestinationDispatchStateEnum.Accepted &&
                newDispatchState == DestinationDispatchStateEnum.Accepted && string.IsNullOrEmpty(reason))
            {
                return;
            }

            if (newDispatchState == DestinationDispatchStateEnum.Cancelled)
            {               
                DeleteDispatchRequest(existingDispatchRequest);
                return;
            }

            Logger.LogEvent($"DispProv: Change dispatch request state from {existingDispatchState} to {newDispatchState}");
            try
            {
                existingDispatchRequest.DispatchState = newDispatchState;
                existingDispatchRequest.Reason = reason;
                var updatedRequest =
                    _dispatchService.ChangeDestinationRequestState(existingDispatchRequest,
                        _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
                // A null reply skips all further checks. The local copy, already holding the new
                // state and reason, is deleted or saved according to shouldDeleteOnSuccess.
                if (updatedRequest == null)
                {
                    if (shouldDeleteOnSuccess)
                    {
                        DeleteDispatchRequest(existingDispatchRequest);
                    }
                    else
                    {
                        SaveDispatchRequest(existingDispatchRequest);
                    }

                    return;
                }

                // A reply assigned to nobody or to another user means the request is no longer
                // this user's, so the local copy is removed.
                if (!updatedRequest.AssignedUserId.HasValue ||
                    updatedRequest.AssignedUserId != existingDispatchRequest.UserId)
                {
                    DeleteDispatchRequest(existingDispatchRequest);
                    if (isLoggingOut)
                    {
                        return;
                    }

                    throw new System.Exception("This dispatch request is no longer assigned to you. Contact your dispatch request manager for more information.");
                }

                // Cancelled, Completed and Rejected replies each remove the local copy, and
                // outside logoff each then throws its own message.
                if (updatedRequest.DestinationDispatchStateId == (int) DestinationDispatchStateEnum.Cancelled)
                {
                    DeleteDispatchRequest(existingDispatchRequest);
                    if (isLoggingOut)
                    {
                        return;
                    }

                    throw new System.Exception("This dispatch request has been cancelled. Contact your dispatch request manager for more information.");
                }

                if (updatedRequest.DestinationDispatchStateId == (int) DestinationDispatchStateEnum.Completed)
                {
                    DeleteDispatchRequest(existingDispatchRequest);
                    if (isLoggingOut)
                    {
                        return;
                    }

                    throw new System.Exception("This dispatch request has already been completed. Contact your dispatch request manager for more information.");
                }

                if (updatedRequest.DestinationDispatchStateId == (int) DestinationDispatchStateEnum.Rejected)
                {
                    DeleteDispatchRequest(existingDispatchRequest);
                    if (isLoggingOut)
                    {
                        return;
                    }

                    throw new System.Exception("This dispatch request has been rejected. Contact your dispatch request manager for more information.");
                }

                // Any other reply state that differs from the stored one is copied into the local
                // request and saved, and the caller is asked to retry. During logoff the copy is
                // deleted instead.
                if (updatedRequest.DestinationDispatchStateId != (int) existingDispatchState)
                {
                    if (isLoggingOut)
                    {
                        DeleteDispatchRequest(existingDispatchRequest);
                        return;
                    }

                    existingDispatchRequest.DispatchState =
                        (DestinationDispatchStateEnum) updatedRequest.DestinationDispatchStateId;
                    SaveDispatchRequest(existingDispatchRequest);
                    throw new System.Exception("This dispatch request has been re-synchronised. Please try the operation again.");
                }

                // A reply whose state equals the state stored before the call ends here. The copy
                // is deleted during logoff and otherwise reported as not valid.
                if (isLoggingOut)
                {
                    DeleteDispatchRequest(existingDispatchRequest);
                    return;
                }

                throw new System.Exception("This dispatch request is not valid. Contact your dispatch request manager for more information.");
            }
            catch (Exception ex)
            {
                // Only exceptions wrapping an HttpRequestException are logged and turned into the
                // not-valid message. The exceptions thrown inside the try have no inner exception,
                // so they pass through unchanged.
                if (ex.InnerException is HttpRequestException)
                {
                    Logger.LogError(ex);
                    if (isLoggingOut)
                    {
                        DeleteDispatchRequest(existingDispatchRequest);
                        return;
                    }

                    throw new System.Exception("This dispatch request is not valid. Contact your dispatch request manager for more information.");
                }

                throw ex;
            }
        }

        /// <summary>
        /// Returns the cached duty asset or rebuilds it from the stored asset id. Any failure, such
        /// as no stored id or text that int.Parse rejects, yields null. An id missing from the
        /// loaded assets also yields null and leaves the cache empty, so the next call tries again.
        /// </summary>
        public Asset GetTargetAsset()
        {
            if (_assetForDuty != null)
            {
                return _assetForDuty;
            }

            try
            {
                var assetId = int.Parse(_stringClient.Load(_userProvider.GetAuthenticatedUser().Id,
                    StorageKeys.DispatchAssetId));
                return _assetForDuty = _assetProvider.LoadAll().FirstOrDefault(a => a.Id == assetId);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Stores the current UTC time as text for EvaluateDutyTimer, and does nothing when no user
        /// is signed in.
        /// </summary>
        public void ResetDutyTimer()
        {
            if (!_userProvider.IsAuthenticated())
            {
                return;
            }
            
            var timestamp =
                string.Format(System.Globalization.CultureInfo.InvariantCulture, DateTime.UtcNow.ToString());
            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.DispatchDutyTimer, timestamp);
        }

        /// <summary>
        /// Sets the in-memory asset and persists its id so GetTargetAsset can restore it later. The
        /// id is stored even if the asset list does not contain it.
        /// </summary>
        private void SetTargetAsset(int assetId)
        {
            if (!_userProvider.IsAuthenticated())
            {
                return;
            }
            
            _assetForDuty = _assetProvider.LoadAll().FirstOrDefault(a => a.Id == assetId);
            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.DispatchAssetId,
                assetId.ToString());
        }

        private void SetUserIsLoggedOnForDuty(bool userIsLoggedOn)
        {
            if (!_userProvider.IsAuthenticated())
            {
                return;
            }

            _stringClient.Save(_userProvider.GetAuthenticatedUser().Id, StorageKeys.DispatchUserIsLoggedOn,
                userIsLoggedOn.ToString());
        }

        /// <summary>
        /// Builds a Sent request from the notification's fields. Reading Value on a missing date,
        /// coordinate, asset, organisation or request id throws, and every such failure is reported
        /// as an incomplete request.
        /// </summary>
        private DispatchRequest NewRequestFromNotification(Notification notification)
        {
            try
            {
                return new DispatchRequest
                {
                    Title = notification.Message,
                    Description = notification.DestinationDispatchDescription,
                    DateTimeUtc = notification.DateTimeUtc.Value,
                    Location = notification.DestinationDispatchLocationText,
                    Latitude = (decimal) notification.Latitude.Value,
                    Longitude = (decimal) notification.Longitude.Value,
                    DispatchState = DestinationDispatchStateEnum.Sent,
                    AssetId = notification.AssetId.Value,
                    UserId = notification.UserId,
                    ServerCode = notification.ServerCode,
                    OrganisationId = notification.OrganisationId.Value,
                    DestinationRequestId = notification.DestinationDispatchRequestId.Value,
                    Reason = notification.DestinationDispatchReason
                };
            }
            catch
            {
                throw new System.Exception("Dispatch request is incomplete");
            }
        }

        /// <summary>
        /// Both storage helpers key requests by the signed-in user, the request's own asset id and
        /// the current organisation's id.
        /// </summary>
        private void SaveDispatchRequest(DispatchRequest dispatchRequest)
        {
            _dispatchRequestClient.Save(_userProvider.GetAuthenticatedUser().Id, dispatchRequest.AssetId,
                ((Organisation) _organisationProvider.GetCurrentOrganisation()).Id, dispatchRequest);
        }

        private void DeleteDispatchRequest(DispatchRequest dispatchRequest)
        {
            _dispatchRequestClient.Delete(_userProvider.GetAuthenticatedUser().Id, dispatchRequest.AssetId,
                ((Organisation) _organisationProvider.GetCurrentOrganisation()).Id, dispatchRequest.DestinationRequestId);
        }
    }
}
