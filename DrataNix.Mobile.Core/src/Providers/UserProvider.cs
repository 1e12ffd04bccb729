/*
 * Manages sign-in, the signed-in user and per-feature permission checks for the mobile app.
 * Authenticate signs in against every endpoint in the latest API list at once and hands the tokens
 * or two-factor outcomes to the API provider. Initialise then loads the user profile with an
 * access token and caches it as JSON. Account data sits in the string store: last email and
 * password, trusted device tokens keyed by API name, and biometric flags. Permission answers are
 * computed once per role and cached until sign-out or reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;
using User = DrataNix.Mobile.Core.Model.User;

namespace DrataNix.Mobile.Core.Providers
{
    public class UserProvider : BaseProvider, IUserProvider
    {
        private readonly IUserService _userService;
        private readonly IStringClient _stringClient;
        private readonly IConfigurationClient _configurationClient;
        private readonly IApiProvider _apiProvider;

        /// <summary>
        /// In-memory copy of the signed-in user; null until loaded from the server or storage, and
        /// again after SignOut.
        /// </summary>
        private User _user;
        /// <summary>
        /// Endpoint list that Authenticate loops over; filled by CheckApiUrls or SetLatestApiList
        /// and expected to be set before Authenticate runs with a non-empty apiUrl.
        /// </summary>
        private IList<ApiDetail> _latestApiList;
        private int _failedLoginAttempts;
        /// <summary>
        /// Also serves as the number of extra endpoint fetches CheckApiUrls tries when the first
        /// returns nothing.
        /// </summary>
        private const int MaxAutoLoginAttempts = 3;
        
        /// <summary>
        /// Tri-state cache per role: null means not yet computed, true or false is the cached
        /// answer.
        /// </summary>
        private Dictionary<MobileRoles, bool?> _permissions;

        public UserProvider(
            IUserService userService,
            IStringClient stringClient,
            IConfigurationClient configurationClient,
            IApiProvider apiProvider,
            ILogger logger) : base(logger)
        {
            _userService = userService;
            _stringClient = stringClient;
            _configurationClient = configurationClient;
            _apiProvider = apiProvider;
            ResetFailedLogins();
            // Seeds a key for every role so the Can* methods can index the dictionary without a
            // missing-key error.
            ResetStoredUserPermissions();
        }

        /// <summary>
        /// Results land in _apiProvider.UserApisAndTokens rather than a return value; a total
        /// failure surfaces as UserNotAuthenticatedException from the await.
        /// </summary>
        public async Task Authenticate(
            string deviceName, 
            string email, 
            string password,
            string otp,
            string appVersion,
            string apiUrl)
        {
            // Starts signed out, so a failed attempt never leaves the previous user's session or
            // permissions in place.
            SignOut();
            // apiUrl is only tested for emptiness; each request below uses the URL of its own list
            // entry.
            if (string.IsNullOrEmpty(apiUrl))
            {
                try
                {
                    // CheckApiUrls throws UserNotAuthenticatedException both when no endpoints
                    // load and after it switches the current API, so the current URL decides what
                    // happens next.
                    CheckApiUrls();
                }
                catch (UserNotAuthenticatedException)
                {
                    // ignored, the URL check below decides whether an API is available
                }
                if (string.IsNullOrEmpty(_apiProvider.CurrentApiUrl))
                {
                    throw new Exception("Unable to retrieve API details. Please ensure you have a reliable internet connection.");
                }
            }

            // On a different email (case-insensitive), the biometric password and trusted device
            // tokens are cleared so the previous account's values are not sent.
            if (!string.Equals(GetLastEmail(), email, StringComparison.InvariantCultureIgnoreCase))
            {
                SetPasswordForBiometrics(string.Empty);
                SetSavedTrustedDeviceTokens(null);
            }
            _stringClient.Save(StorageKeys.LastEmail, email);
            // Saved before the outcome is known; the failure path below clears the password again.
            _stringClient.Save(StorageKeys.LastPassword, password);

            var tasks = new List<Task>();
            var apisAndTokens = new Dictionary<ApiDetail, AuthenticateResponse>();
            // One background task per endpoint, all running concurrently and writing into the
            // shared dictionary.
            foreach (var api in _latestApiList)
            {
                var task = Task.Run(() =>
                {
                    try
                    {
                        // A missing API name yields a default pair, so a null token is sent.
                        string cachedTrustedDeviceToken = GetSavedTrustedDeviceTokens().FirstOrDefault(t => t.Key == api.Name).Value;
                        var response = _userService.Authenticate(
                            deviceName, email, password, otp, cachedTrustedDeviceToken, appVersion, api.Url);
                        // An endpoint that returns no access token is left out of the results.
                        if (response == null || string.IsNullOrEmpty(response.AccessToken))
                        {
                            return;
                        }

                        // Dictionary is not thread-safe, so every write from the tasks happens
                        // under this lock.
                        lock (apisAndTokens) apisAndTokens.Add(api, response);
                    }
                    catch (Exception ex)
                    {
                        // The exception message is read as a numeric error code; any other
                        // failure, such as a network error, just drops this endpoint.
                        if (!int.TryParse(ex.Message, out var errorUri))
                        {
                            return;
                        }

                        // Process2FaResponse writes into the dictionary, so it runs under the same
                        // lock.
                        lock (apisAndTokens) Process2FaResponse(errorUri, apisAndTokens, api, ex);
                    }
                });
                tasks.Add(task);
            }

            // The continuation runs after every task finishes. Any entry counts as success,
            // including two-factor or error entries from Process2FaResponse. A throw inside it
            // faults the returned task, so the caller's await rethrows it.
            await Task.WhenAll(tasks).ContinueWith(response =>
            {
                if (apisAndTokens.Count > 0)
                {
                    _apiProvider.UserApisAndTokens = apisAndTokens;
                }
                else
                {
                    ClearLastPassword();
                    _apiProvider.UserApisAndTokens = new Dictionary<ApiDetail, AuthenticateResponse>();
                    throw new UserNotAuthenticatedException("Unable to login with the provided credentials");
                }

                return Task.CompletedTask;
            });
        }

        /// <summary>
        /// Without a token argument, the stored user's access token is used. Offline, it only
        /// restores the cached user. Online, it validates the endpoint, fetches the user and caches
        /// it; an authentication failure signs out quietly, while any other error signs out and is
        /// rethrown.
        /// </summary>
        public void Initialise(string accessToken = null, string trustedDeviceToken = null, bool isOnline = true)
        {
            if (string.IsNullOrEmpty(accessToken))
            {
                accessToken = GetAccessToken();
            }

            if (!string.IsNullOrEmpty(trustedDeviceToken))
            {
                var trustedDeviceTokens = GetSavedTrustedDeviceTokens();
                if (trustedDeviceTokens != null)
                {
                    // Stores the token under the current API's name, replacing any earlier value.
                    trustedDeviceTokens[_apiProvider.CurrentApi.Name] = trustedDeviceToken;
                    SetSavedTrustedDeviceTokens(trustedDeviceTokens);
                }
            }

            if (!isOnline)
            {
                // May leave _user null when nothing is cached; no server call is made.
                _user = GetAuthenticatedUser();
                return;
            }

            try
            {
                // Throws UserNotAuthenticatedException when it switches to another API, which
                // routes into the sign-out branch below.
                CheckApiUrls();

                if (string.IsNullOrEmpty(accessToken))
                {
                    throw new UserNotAuthenticatedException();
                }

                var response = _userService.UserGet(accessToken, GetApiUrl());
                if (response == null)
                {
                    throw new UserNotAuthenticatedException();
                }
                
                // This means we successfully made a call to the UserGet endpoint and we can reliably save the data
                _user = new User(response) {AccessToken = accessToken};
                // The cached JSON includes AccessToken, which GetAccessToken later reads back.
                _stringClient.Save(StorageKeys.AuthenticatedUser, JsonConvert.SerializeObject(_user));
            }
            catch (Exception ex)
            {
                // Unwraps up to two levels so an authentication error wrapped by task machinery is
                // still recognised.
                var effectiveException = GetActualException(ex);
                if (effectiveException is UserNotAuthenticatedException)
                {
                    SignOut();
                }
                else
                {
                    // Logged before SignOut, so the email still comes from the user loaded at that
                    // moment.
                    Logger.LogError(effectiveException, new Dictionary<string, string>
                    {
                        {"api", _apiProvider?.CurrentApi?.Code ?? "??"}, 
                        {"user", _user?.Email ?? "anon"}
                    });
                    ClearLastPassword();
                    SignOut();
                    // Rethrows the original exception with its stack, not the unwrapped one.
                    throw;
                }
            }
        }

        /// <summary>
        /// Never returns null: missing, unparsable or "null" JSON all yield an empty dictionary.
        /// </summary>
        public Dictionary<string, string> GetSavedTrustedDeviceTokens()
        {
            var tokens = new Dictionary<string, string>();
            var json = _stringClient.Load(StorageKeys.AllTrustedDeviceTokens);
            try
            {
                // A null stored value makes the deserializer throw, which the catch below absorbs.
                tokens = JsonConvert.DeserializeObject<Dictionary<string, string>>(json);
            }
            catch
            {
                // ignored
            }

            return tokens ?? new Dictionary<string, string>();
        }

        public void SetSavedTrustedDeviceTokens(Dictionary<string, string> trustedDeviceTokens)
        {
            // Passing null stores "null", which GetSavedTrustedDeviceTokens reads back as an empty
            // dictionary.
            _stringClient.Save(StorageKeys.AllTrustedDeviceTokens, JsonConvert.SerializeObject(trustedDeviceTokens));
        }
        
        /// <summary>
        /// Refreshes the endpoint list and checks the current API against it. It returns normally
        /// only when the current API has a URL and its code is still listed; otherwise it picks a
        /// new current API and throws UserNotAuthenticatedException so the caller authenticates
        /// again.
        /// </summary>
        private void CheckApiUrls()
        {
            IList<ApiDetail> latestApis = _apiProvider.GetPossibleApiEndpoints(_configurationClient.PartnerId, false);
            if (latestApis == null || latestApis.Count == 0)
            {
                // Range(1, 3) gives three more attempts, so up to four fetches in all before
                // giving up.
                foreach (var _ in Enumerable.Range(1, MaxAutoLoginAttempts))
                {
                    latestApis = _apiProvider.GetPossibleApiEndpoints(_configurationClient.PartnerId, false);
                    if (latestApis != null && latestApis.Count > 0) break;
                }

                if (latestApis == null || latestApis.Count == 0)
                {
                    throw new UserNotAuthenticatedException();
                }
            }
            
            _latestApiList = latestApis;

            var lastApi = _apiProvider.CurrentApi;
            // Matched by Code, case-insensitively, not by URL.
            if (!string.IsNullOrEmpty(lastApi?.Url) && 
                latestApis.Any(ep => string.Equals(ep.Code, lastApi.Code, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            if (latestApis.Count == 1)
            {
                _apiProvider.CurrentApi = latestApis[0];
            }
            else
            {
                // Example: list [A, B with IsDefault] and a current code not in it selects B, then
                // the method throws.
                var lastApiByIsDefaultOrByFirst = latestApis.FirstOrDefault(ep => ep.IsDefault) ?? latestApis.FirstOrDefault();
                if (lastApiByIsDefaultOrByFirst != null)
                {
                    _apiProvider.CurrentApi = lastApiByIsDefaultOrByFirst;
                }
                else
                {
                    _apiProvider.CurrentApi = latestApis[0];
                }
            }

            // If we're here, that means we're automatically switching between API's so that we can authenticate
            // The only renewal process that needs to be followed here is that the user must be authenticated again
            throw new UserNotAuthenticatedException();
        }

        public string GetAccessToken()
        {
            // Loads the user from storage if not already in memory; null when nobody is signed in.
            return GetAuthenticatedUser()?.AccessToken;
        }

        public string GetLastEmail()
        {
            return _stringClient.Load(StorageKeys.LastEmail);
        }
        
        public string GetLastPassword()
        {
            return _stringClient.Load(StorageKeys.LastPassword);
        }
        
        public void ClearLastPassword()
        {
            // Stores null under the password key.
            _stringClient.Save(StorageKeys.LastPassword, null);
        }

        public string GetApiUrl()
        {
            return _apiProvider.CurrentApiUrl;
        }
        
        public IList<ApiDetail> GetLatestApiList()
        {
            return _latestApiList;
        }
        
        public void SetLatestApiList(IList<ApiDetail> list)
        {
            _latestApiList = list;
        }

        /// <summary>
        /// Clears the session only; last email, trusted device tokens and biometric settings are
        /// kept.
        /// </summary>
        public void SignOut()
        {
            ResetFailedLogins();
            // Resets every role to null so the next check recomputes it for whoever signs in.
            ResetStoredUserPermissions();
            _stringClient.Save(StorageKeys.AccessToken, null);
            _stringClient.Save(StorageKeys.AuthenticatedUser, null);
            _user = null;
        }

        public bool IsAuthenticated()
        {
            return GetAuthenticatedUser() != null;
        }

        /// <summary>
        /// Loads lazily from the stored JSON once, then serves the cached instance until SignOut
        /// clears it.
        /// </summary>
        public User GetAuthenticatedUser()
        {
            if (_user == null)
            {
                var json = _stringClient.Load(StorageKeys.AuthenticatedUser);
                if (!string.IsNullOrEmpty(json))
                {
                    _user = JsonConvert.DeserializeObject<User>(json);
                }
            }

            return _user;
        }

        /// <summary>
        /// Reads only the in-memory user, so it is false until the user has been loaded.
        /// </summary>
        public bool IsEnabled()
        {
            return _user != null && _user.IsEnabled;
        }

        public bool IsSuspended()
        {
            // A user not yet loaded counts as suspended.
            return _user == null || _user.IsSuspended;
        }

        public void TrackFailedLogin()
        {
            _failedLoginAttempts += 1;
        }

        public void ResetFailedLogins()
        {
            _failedLoginAttempts = 0;
        }

        public void ResetStoredUserPermissions()
        {
            _permissions = new Dictionary<MobileRoles, bool?>();
            
            foreach (MobileRoles mobileRole in Enum.GetValues(typeof(MobileRoles)))
            {
                _permissions.Add(mobileRole, null);
            }
        }

        public bool IsAutoLoginAllowed()
        {
            // Example: after three TrackFailedLogin calls, 3 < 3 is false and auto login stops
            // until reset.
            return _failedLoginAttempts < MaxAutoLoginAttempts;
        }

        public void SetDeviceHasBeenPromptedForBiometrics()
        {
            // Flags are stored as bool text ("True"/"False"); readers compare against
            // true.ToString(), so a missing value reads as false.
            _stringClient.Save(StorageKeys.BiometricSetupHasBeenPrompted, true.ToString());
        }

        public bool DeviceHasBeenPromptedForBiometrics()
        {
            return _stringClient.Load(StorageKeys.BiometricSetupHasBeenPrompted) == true.ToString();
        }

        public void SetPasswordForBiometrics(string password)
        {
            _stringClient.Save(StorageKeys.BiometricPassword, password);
        }

        public string GetPasswordForBiometrics()
        {
            return _stringClient.Load(StorageKeys.BiometricPassword);
        }

        public void SetBiometricLoginAttemptsDisabled(bool shouldDisable)
        {
            _stringClient.Save(StorageKeys.BiometricLoginDisabled, shouldDisable.ToString());
        }

        public bool GetBiometricLoginAttemptsDisabled()
        {
            return _stringClient.Load(StorageKeys.BiometricLoginDisabled) == true.ToString();
        }

        /// <summary>
        /// The answer is cached on first call, so a call made before _user is loaded stores false
        /// until permissions are reset.
        /// </summary>
        public bool CanAccessDriverTrips()
        {
            if (_permissions[MobileRoles.AccessDriverTrips] == null)
            {
                var acceptablePermissions = new List<int>() {77}; // 77 = MobileAccessDriverTrips
                _permissions[MobileRoles.AccessDriverTrips] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessDriverTrips] == true;
        }
        
        public bool CanAccessAssets()
        {
            // Unlike the cached checks, this returns false without caching while the user or its
            // permission list is missing.
            if (_user?.PermissionIds == null)
            {
                return false;
            }

            if (_permissions[MobileRoles.AccessAssets] == null)
            {
                var acceptablePermissions = new List<int>() {12, 11}; // 12 = AssetsManage, 11 = AssetsManagement
                _permissions[MobileRoles.AccessAssets] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessAssets] == true;
        }
        
        public bool CanManageAssets()
        {
            if (_permissions[MobileRoles.ManageAssets] == null)
            {
                var acceptablePermissions = new List<int>() {12}; // 12 = AssetsManage
                _permissions[MobileRoles.ManageAssets] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.ManageAssets] == true;
        }
        
        public bool CanAccessAssetTrips()
        {
            if (_permissions[MobileRoles.AccessAssetTrips] == null)
            {
                var acceptablePermissions = new List<int>() {9};
                _permissions[MobileRoles.AccessAssetTrips] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessAssetTrips] == true;
        }
        
        public bool CanManageRecoveryMode()
        {
            if (_permissions[MobileRoles.ManageRecoveryMode] == null)
            {
                var acceptablePermissions = new List<int>() {65};
                _permissions[MobileRoles.ManageRecoveryMode] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.ManageRecoveryMode] == true;
        }
        
        public bool CanManageGeoFences()
        {
            if (_permissions[MobileRoles.ManageGeoFences] == null)
            {
                var acceptablePermissions = new List<int>() {33};
                _permissions[MobileRoles.ManageGeoFences] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.ManageGeoFences] == true;
        }
        
        public bool CanAccessGeoFences()
        {
            if (_permissions[MobileRoles.AccessGeoFences] == null)
            {
                var acceptablePermissions = new List<int>() {32};
                _permissions[MobileRoles.AccessGeoFences] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessGeoFences] == true;
        }

        public bool CanAccessProjects()
        {
            if (_user?.PermissionIds == null)
            {
                return false;
            }

            if (_permissions[MobileRoles.AccessProjects] == null)
            {
                var acceptablePermissions = new List<int>() {38, 39}; // 38 = ProjectsManagement, 39 = ProjectsView
                _permissions[MobileRoles.AccessProjects] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessProjects] == true;
        }
        
        public bool CanAccessDepartments()
        {
            if (_user?.PermissionIds == null)
            {
                return false;
            }
            
            if (_permissions[MobileRoles.AccessDepartments] == null)
            {
                var acceptablePermissions = new List<int>() {53, 54};
                _permissions[MobileRoles.AccessDepartments] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessDepartments] == true;
        }
        
        public bool CanAccessDrivers()
        {
            if (_user?.PermissionIds == null)
            {
                return false;
            }

            if (_permissions[MobileRoles.AccessDrivers] == null)
            {
                var acceptablePermissions = new List<int>() {30, 31}; // 30 = DriversManage, 31 = DriversView
                _permissions[MobileRoles.AccessDrivers] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessDrivers] == true;
        }

        public bool CanAccessAssetExpenses()
        {
            if (_user?.PermissionIds == null)
            {
                return false;
            }
            
            if (_permissions[MobileRoles.AccessAssetExpenses] == null)
            {
                var acceptablePermissions = new List<int>() {83, 82}; // 83 = DriverExpensesView, 82 = DriverExpensesManageAdd
                _permissions[MobileRoles.AccessAssetExpenses] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessAssetExpenses] == true;
        }
        
        public bool CanAccessTripTypes()
        {
            if (_user?.PermissionIds == null)
            {
                return false;
            }

            if (_permissions[MobileRoles.AccessTripTypes] == null)
            {
                var acceptablePermissions = new List<int>() {43, 44}; // 43 = TripTypeManagement,  44 = TripTypeView
                _permissions[MobileRoles.AccessTripTypes] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessTripTypes] == true;
        }
        
        public bool CanManageTrips()
        {
            if (_permissions[MobileRoles.ManageTrips] == null)
            {
                var acceptablePermissions = new List<int>() {10}; // 10 = AssetTripManage
                _permissions[MobileRoles.ManageTrips] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.ManageTrips] == true;
        }
        
        public bool CanCompleteChecklists()
        {
            if (_permissions[MobileRoles.CompleteChecklists] == null)
            {
                var acceptablePermissions = new List<int>() {91};
                _permissions[MobileRoles.CompleteChecklists] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.CompleteChecklists] == true;
        }

        public bool CanManageChecklistSubmissions()
        {
            if (_permissions[MobileRoles.ResolveChecklists] == null)
            {
                var acceptablePermissions = new List<int>() {93, 94};
                _permissions[MobileRoles.ResolveChecklists] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.ResolveChecklists] == true;
        }

        public bool CanAccessTaggedAssets()
        {
            if (_permissions[MobileRoles.AccessTaggedAssets] == null)
            {
                var acceptablePermissions = new List<int>() {66};
                _permissions[MobileRoles.AccessTaggedAssets] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessTaggedAssets] == true;
        }
        
        public bool CanAccessDispatchRequests()
        {
            if (_permissions[MobileRoles.AccessDispatchRequests] == null)
            {
                var acceptablePermissions = new List<int>() {97};
                _permissions[MobileRoles.AccessDispatchRequests] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.AccessDispatchRequests] == true;
        }
        
        public bool CanEnableDisableAssets()
        {
            if (_permissions[MobileRoles.EnableDisableAssets] == null)
            {
                var acceptablePermissions = new List<int>() {74};
                _permissions[MobileRoles.EnableDisableAssets] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.EnableDisableAssets] == true;
        }
        
        public bool CanManageAssetReadings()
        {
            if (_permissions[MobileRoles.OdoHoursManage] == null)
            {
                var acceptablePermissions = new List<int>() {22};
                _permissions[MobileRoles.OdoHoursManage] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.OdoHoursManage] == true;
        }
        
        public bool CanAccessLiveView()
        {
            if (_permissions[MobileRoles.LiveView] == null)
            {
                var acceptablePermissions = new List<int>() {8};
                _permissions[MobileRoles.LiveView] = _user?.PermissionIds != null && IntersectAny(_user.PermissionIds, acceptablePermissions);
            }

            return _permissions[MobileRoles.LiveView] == true;
        }

        /// <summary>
        /// Returns the innermost of up to two wrappers. Example: a wrapper around a wrapper around
        /// X returns X; a single wrapper returns its inner exception; no inner returns ex itself.
        /// </summary>
        static Exception GetActualException(Exception ex)
        {
            if (ex.InnerException == null)
            {
                return ex;
            }
            
            return ex.InnerException.InnerException ?? ex.InnerException;
        }
        
        /// <summary>
        /// Runs under the caller's lock. Each recognised code adds an entry marked
        /// Has2FaDependency, which Authenticate counts as a result; unlisted codes add nothing, so
        /// that endpoint is absent.
        /// </summary>
        void Process2FaResponse(
            int errorUri, 
            IDictionary<ApiDetail, AuthenticateResponse> apisAndTokens, 
            ApiDetail api,
            Exception ex)
        {
            // The int is narrowed to short before the enum cast; in the default unchecked context
            // only the low 16 bits are kept.
            var apiResponseErrorEnum = (ApiResponseErrorEnum) (short) errorUri;
            
            switch (apiResponseErrorEnum)
            {
                case ApiResponseErrorEnum.OtpInvalid:
                case ApiResponseErrorEnum.OtpMissing:
                {
                    var response = new AuthenticateResponse
                    {
                        Has2FaDependency = true,
                        Uri = errorUri
                    };
                    apisAndTokens.Add(api, response);
                    break;
                }
                case ApiResponseErrorEnum.InvalidDeviceToken:
                {
                    // Blanks this API's stored trusted token so the next sign-in sends an empty
                    // one.
                    var savedSavedTrustedDeviceTokens = GetSavedTrustedDeviceTokens();
                    if (savedSavedTrustedDeviceTokens != null)
                    {
                        savedSavedTrustedDeviceTokens[api.Name] = string.Empty;
                        SetSavedTrustedDeviceTokens(savedSavedTrustedDeviceTokens);
                    }
                    
                    var response = new AuthenticateResponse
                    {
                        Has2FaDependency = true,
                        Uri = errorUri,
                        UriMessage = "Re-authentication required."
                    };
                    apisAndTokens.Add(api, response);
                    break;
                }
                case ApiResponseErrorEnum.InvalidPassword:
                case ApiResponseErrorEnum.UserDisabled:
                case ApiResponseErrorEnum.UserSuspended:
                {
                    var response = new AuthenticateResponse
                    {
                        Has2FaDependency = true,
                        Uri = errorUri,
                        UriMessage = GetActualException(ex).Message
                    };
                    apisAndTokens.Add(api, response);
                    break;
                }
            }
        }
        
        
        /// <summary>
        /// True when any value appears in both lists, and false if either list is null. Example:
        /// [5, 12] and [12, 11] have equal counts, so the second list is scanned in the outer loop
        /// and 12 matches.
        /// </summary>
        public static bool IntersectAny(List<int> first, List<int> second)
        {
            if (first == null || second == null)
            {
                return false;
            }

            var xx = second;
            var yy = first;

            // The shorter list drives the outer loop; with equal counts the second list does.
            if (first.Count < second.Count)
            {
                xx = first;
                yy = second;
            }

            for (int iX = 0; iX < xx.Count; iX++)
            {                
                for (int iY = 0; iY < yy.Count; iY++)
                {
                    // Returns at the first equal pair without scanning the rest.
                    if (xx[iX].Equals(yy[iY]))
                    {
                        return true;
                    }
                }
            }

            return false;
        }
    }
}
