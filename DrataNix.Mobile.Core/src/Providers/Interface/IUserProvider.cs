/*
 * Declares the signed-in user's session. It covers authenticating with email, password and
 * one-time code, initialising from stored tokens, and recalling the last email, password and API
 * URL. It also handles signing out and tracking failed logins. The remaining members are
 * permission checks, each answering whether the current user may reach one feature.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using DrataNix.Api.Model;
using User = DrataNix.Mobile.Core.Model.User;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface IUserProvider
    {
        /// <summary>
        /// The only asynchronous member; it returns a bare Task with no result value.
        /// </summary>
        Task Authenticate(string deviceName, string email, string password, string otp, string appVersion, string apiUrl);
        /// <summary>
        /// Every parameter is optional, so it can be called with no tokens at all; isOnline
        /// defaults to true.
        /// </summary>
        void Initialise(string accessToken = null, string trustedDeviceToken = null, bool isOnline = true);
        string GetAccessToken();
        string GetLastEmail();
        string GetLastPassword();
        void ClearLastPassword();
        string GetApiUrl();
        IList<ApiDetail> GetLatestApiList();
        void SetLatestApiList(IList<ApiDetail> list);
        void SignOut();
        bool IsAuthenticated();
        User GetAuthenticatedUser();
        bool IsEnabled();
        bool IsSuspended();
        void TrackFailedLogin();
        void ResetFailedLogins();
        bool IsAutoLoginAllowed();
        void SetDeviceHasBeenPromptedForBiometrics();
        void SetPasswordForBiometrics(string password);
        string GetPasswordForBiometrics();
        bool CanAccessDriverTrips();
        bool CanAccessAssets();
        bool CanAccessAssetTrips();
        bool CanAccessProjects();
        bool CanAccessDepartments();
        bool CanAccessDrivers();
        bool CanAccessAssetExpenses();
        bool CanAccessTripTypes();
        bool CanManageTrips();
        bool CanCompleteChecklists();
        bool CanManageChecklistSubmissions();
        bool CanAccessTaggedAssets();
        bool CanAccessDispatchRequests();
        bool CanEnableDisableAssets();
        bool CanManageAssetReadings();
        bool CanAccessLiveView();
    }
}
