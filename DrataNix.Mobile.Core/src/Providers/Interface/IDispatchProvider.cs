/*
 * Declares duty and dispatch handling for the mobile core. It loads dispatch requests for an asset
 * and logs the user on and off duty, with a duty timer that can be evaluated and reset. It
 * registers new and cancelled requests from notifications and changes a request's dispatch state.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Models;
using Asset = DrataNix.Mobile.Core.Model.Asset;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IDispatchProvider
    {
        List<DispatchRequest> LoadAll(int assetId, bool isLoadingOnLogOut = false);
        void LogOnForDuty(int assetId);
        void LogOffDuty(bool shouldPostLogOff = true);
        bool IsUserLoggedOnForDuty();
        bool EvaluateDutyTimer();
        void RegisterNewDispatchRequest(Notification notification);
        void RegisterCancelledDispatchRequest(Notification notification);
        void ChangeDispatchState(int dispatchRequestId, DestinationDispatchStateEnum newDispatchState, bool shouldDeleteOnSuccess = false, bool isLoggingOut = false, string reason = "");
        Asset GetTargetAsset();
        void ResetDutyTimer();
    }
}
