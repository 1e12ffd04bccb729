/*
 * Declares the shared, platform-neutral operations for sign-in, organisation and asset selection,
 * asset control commands, expenses, trips, checklists, notifications, dispatch requests and
 * geocoding. Most members return void and report through callbacks. A typed success Action carries
 * the result, an Action<Exception> receives failures, and an onCancelled Action, often optional,
 * is kept apart from both. Many members also take an isOnline flag, a forceRefresh flag and a
 * showLoader flag that mostly defaults to true. A few members return values directly: the Get
 * methods named after Load methods, the Api property and the checklist file helpers.
 */
using DrataNix.Api.Model;
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v2;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Ui.Modules;
using System;
using System.Collections.Generic;
using System.Net.Http;
using Asset = DrataNix.Mobile.Core.Model.Asset;
using AssetDetailed = DrataNix.Mobile.Core.Model.AssetDetailed;
using Organisation = DrataNix.Api.Model.v2.Organisation;
using TaggedAssetDetailed = DrataNix.Api.Model.v2.TaggedAssetDetailed;
using ChecklistSubmissionRequest = DrataNix.Mobile.Common.Models.ChecklistSubmissionRequest;

namespace DrataNix.Mobile.Ui
{
    public interface ISharedUi
    {
        /// <summary>
        /// Reports through four separate callbacks: onError, onAnonymous, onOrganisationRequired
        /// and onAssetRequired. Unlike InitialiseUser, it takes no onCancelled.
        /// </summary>
        void StartApplication(object context, bool isOnline, string deviceName, Action<Exception> onError, Action onAnonymous, Action onOrganisationRequired, Action onAssetRequired);
        void InitialiseUser(object context, bool isOnline, string deviceName, Action<Exception> onError, Action onAnonymous, Action onOrganisationRequired, Action onAssetRequired, Action onCancelled = null);
        /// <summary>
        /// Takes the username, password and otp together. It has the widest set of outcome
        /// callbacks here: OTP needed with two bool arguments, password needed, API needed,
        /// organisation needed, load complete and error.
        /// </summary>
        void AuthenticateUser(object context, bool isOnline, string deviceName, string username, string password, string otp, bool isAutoLoginAttempt, Action<Exception> onError, Action<bool, bool> onOtpRequired, Action onPasswordRequired, Action onApiRequired, Action onOrganisationRequired, Action onLoadComplete, Action onCancelled = null); 
        void SelectOrganisation(object context, bool isOnline, Organisation organisation, Action<Exception> onError, Action onAssetRequired, Action onCancelled = null);
        /// <summary>
        /// Takes no isOnline flag. Success is a parameterless onCleared.
        /// </summary>
        void ClearOrganisation(object context, Action<Exception> onError, Action onCleared, Action onCancelled = null, bool showLoader = true);
        void RefreshAsset(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<Asset>> onRefreshed, Action onCancelled = null);
        /// <summary>
        /// Delivers one AssetDetailed, which the alias above makes the Core model type.
        /// </summary>
        void LoadDetailedAsset(object context, bool isOnline, int assetId, bool forceRefresh, Action<Exception> onError, Action<AssetDetailed> onLoaded, Action onCancelled = null, bool showLoader = true);
        void LoadOrganisations(object context, bool isOnline, Action<Exception> onError, Action<List<Organisation>> onSuccess, Action onCancelled = null, bool forceRefresh = false);
        void LoadCurrentOrganisation(object context, Action<Exception> onError, Action<Organisation> onSuccess, Action onCancelled = null);
        /// <summary>
        /// showLoader defaults to false here, unlike most loaders in this interface.
        /// </summary>
        void LoadCurrentOrganisationInfo(object context, bool isOnline, int organisationId, Action<Exception> onError, Action<OrganisationInfo> onSuccess, Action onCancelled = null, bool forceRefresh = false, bool showLoader = false);
        /// <summary>
        /// The chosen ApiDetail arrives paired with its AuthenticateResponse in a Dictionary.
        /// onCancelled is required here, not optional. onOtpRequired and onPasswordRequired have
        /// the same shapes as in AuthenticateUser.
        /// </summary>
        void LoadSelectedApi(object context, bool isOnline, Dictionary<ApiDetail, AuthenticateResponse> selectedApiAndToken, bool isAutoLoginAttempt, Action<Exception> onError, Action onOrganisationRequired, Action onAssetRequired, Action onCancelled, Action<bool, bool> onOtpRequired, Action onPasswordRequired);
        void IsFavourited(object context, int assetId, Action<Exception> onError, Action<bool> onSuccess, Action onCancelled = null);
        /// <summary>
        /// Unlike its neighbours, this has no onError callback, only onSet with a bool and an
        /// optional onCancelled.
        /// </summary>
        void SetFavourite(object context, int assetId, Action<bool> onSet, Action onCancelled = null);
        void LoadFavourites(object context, Action<Exception> onError, Action<List<Favourite>> onSuccess, Action onCancelled = null);
        void SetMovementAlert(object context, bool isOnline, bool inTrip, Action<Exception> onError, Action<bool> onSet, Action onCancelled = null);
        void RemoveMovementAlert(object context, bool isOnline, Action<Exception> onError, Action<bool> onRemoved, Action onCancelled = null);
        /// <summary>
        /// expiryTimeSeconds is a nullable uint, so null is accepted as well as a whole number of
        /// seconds. It comes after the required callbacks because optional parameters must be last.
        /// </summary>
        void EnterRecoveryMode(object context, bool isOnline, Action<Exception> onError, Action<bool> onEntered, uint? expiryTimeSeconds, Action onCancelled = null);
        void LeaveRecoveryMode(object context, bool isOnline, Action<Exception> onError, Action<bool> onLeft, Action onCancelled = null);
        void ActivateImmobiliser(object context, bool isOnline, Action<Exception> onError, Action<bool> onActivated, Action onCancelled = null);
        void DeactivateImmobiliser(object context, bool isOnline, Action<Exception> onError, Action<bool> onDeactivated, Action onCancelled = null);
        /// <summary>
        /// Success is a parameterless onEntered, while SetTimedImmobilisation reports through
        /// Action&lt;bool&gt;. Both take a nullable uint for their timing value.
        /// </summary>
        void SetScheduledImmobilisation(object context, bool isOnline, bool setActive, Action<Exception> onError, Action onEntered, uint? timeToScheduleStart, Action onCancelled = null);
        void SetTimedImmobilisation(object context, bool isOnline, bool setActive, Action<Exception> onError, Action<bool> onEntered, uint? secondsToImmobiliseEnd, Action onCancelled = null);

        /// <summary>
        /// Read-write, so the current ApiDetail can be both read and replaced through the
        /// interface.
        /// </summary>
        ApiDetail Api { get; set; }

        /// <summary>
        /// Returns an IList directly, with no context, online flag or callbacks.
        /// </summary>
        IList<ApiDetail> GetLatestApiList();

        /// <summary>
        /// Same name and parameters as IPlatformUi.OpenExternalMapLink, but this one returns void
        /// instead of bool.
        /// </summary>
        void OpenExternalMapLink(object context, double latitude, double longitude, string name);

        /// <summary>
        /// Needs no context. Both callbacks are optional, so a caller may ignore the outcome.
        /// </summary>
        void CopyStringToClipboard(string text, Action<Exception> onError = null, Action onSuccess = null);
		
        /// <summary>
        /// The range is a pair of UTC DateTime values, start then end. forceRefresh is optional
        /// here, defaulting to false, whereas LoadAssetTrips takes it as a required positional
        /// argument.
        /// </summary>
        void LoadAssetExpenses(object context, bool isOnline, int assetId, DateTime startDateUtc, DateTime endDateUtc, Action<Exception> onError, Action<List<AssetExpense>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true);
        /// <summary>
        /// Capture, update and delete each take the whole AssetExpense and report a bool, not a
        /// refreshed list.
        /// </summary>
        void CaptureAssetExpense(object context, bool isOnline, AssetExpense assetExpense, Action<Exception> onError, Action<bool> onCaptured, Action onCancelled = null, bool showLoader = true);
        void UpdateAssetExpense(object context, bool isOnline, AssetExpense assetExpense, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true);
        void DeleteAssetExpense(object context, bool isOnline, AssetExpense assetExpense, Action<Exception> onError, Action<bool> onDeleted, Action onCancelled = null, bool showLoader = true);
		
        void LoadAssetExpenseTypes(object context, bool isOnline, Action<Exception> onError, Action<List<AssetExpenseType>> onLoaded, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// Each Get method for expense types, drivers, projects and departments shares a subject
        /// with a Load method. The Get method takes no arguments and returns the list directly,
        /// while the Load method delivers it through onLoaded.
        /// </summary>
        List<AssetExpenseType> GetAssetExpenseTypes();
		
        void LoadDrivers(object context, bool isOnline, Action<Exception> onError, Action<List<Driver>> onLoaded, Action onCancelled = null, bool showLoader = true);
        List<Driver> GetDrivers();
		
        void LoadProjects(object context, bool isOnline, Action<Exception> onError, Action<List<Project>> onLoaded, Action onCancelled = null, bool showLoader = true);
        List<Project> GetProjects();

        void LoadDepartments(object context, bool isOnline, Action<Exception> onError, Action<List<Department>> onLoaded, Action onCancelled = null, bool showLoader = true);
        List<Department> GetDepartments();

        /// <summary>
        /// The token getter and setter take and return a plain string with no context or callbacks.
        /// UpdateFcmTokens takes no arguments at all.
        /// </summary>
        string GetCurrentStoredFcmToken();
        void SetLatestFcmToken(string fcmToken);
        /// <summary>
        /// Takes an AppInstallation describing the device. force defaults to false.
        /// </summary>
        void RegisterForNotifications(object context, bool isOnline, AppInstallation deviceInfo, Action<Exception> onError, Action<bool> onRegistered, Action onCancelled = null, bool force = false);
        /// <summary>
        /// The notification settings members share one key: a device identifier string plus a
        /// MobileAppNames value.
        /// </summary>
        void GetNotificationEnabledStatus(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName, Action<Exception> onError, Action<PushNotificationStatus> onLoaded, Action onCancelled = null, bool showLoader = true);
        void GetEnabledNotificationTypes(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName, Action<Exception> onError, Action<PushNotificationTypes> onLoaded, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// Takes a whole PushNotificationTypes value, the same type that
        /// GetEnabledNotificationTypes delivers to onLoaded.
        /// </summary>
        void SetEnabledNotificationTypes(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName, PushNotificationTypes notificationTypes, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null);
        void UpdateNotificationEnabledStatus(object context, bool isOnline, string deviceIdentifier, MobileAppNames appName, bool desiredState, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null);
        void ConfigureUserMappingForNotifications(object context, bool isOnline, Action<Exception> onError, Action<bool> onConfigured, Action onCancelled = null);

        /// <summary>
        /// Takes only a context and a Notification, matching IPlatformUi.ConfigureAssetAlert in
        /// shape.
        /// </summary>
        void ConfigureInAppAlert(object context, Notification notification);
		
        /// <summary>
        /// The trip loaders differ only in selecting by asset id or by driver id. Both take a UTC
        /// range and a required forceRefresh flag.
        /// </summary>
        void LoadAssetTrips(object context, bool isOnline, int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<Trip>> onLoaded, Action onCancelled = null, bool showLoader = true);
        void LoadDriverTrips(object context, bool isOnline, int driverId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<Trip>> onLoaded, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// Delivers a KeyValuePair whose key is a jagged double array and whose value is a bool.
        /// LoadAssetDailyCoveragePoints uses the same shape.
        /// </summary>
        void LoadTripPoints(object context, bool isOnline, int tripId, Action<Exception> onError, Action<KeyValuePair<double[][], bool>> onLoaded, Action onCancelled = null, bool showLoader = true);

        /// <summary>
        /// Takes a single local date instead of a UTC range, plus a nightMode flag.
        /// </summary>
        void LoadAssetDailyCoveragePoints(object context, bool isOnline, int assetId, DateTime dateLocal, bool nightMode, Action<Exception> onError, Action<KeyValuePair<double[][], bool>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true);
		
        /// <summary>
        /// Each trip update sends one field for one trip id and reports a bool. The field is a
        /// project id, trip type id, business flag or comment string.
        /// </summary>
        void UpdateTripProject(object context, bool isOnline, int tripId, int projectId, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true);
        void UpdateTripType(object context, bool isOnline, int tripId, int tripTypeId, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true);
        void UpdateTripDesignation(object context, bool isOnline, int tripId, bool isBusiness, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true);
        void UpdateTripComment(object context, bool isOnline, int tripId, string comment, Action<Exception> onError, Action<bool> onUpdated, Action onCancelled = null, bool showLoader = true);
		
        /// <summary>
        /// version is passed as an int. The templates come back as one ChecklistTemplatesVersioned.
        /// </summary>
        void LoadChecklists(object context, bool isOnline, int version, bool forceRefresh, Action<Exception> onError, Action<ChecklistTemplatesVersioned> onLoaded, Action onCancelled = null, bool showLoader = true);
        void UploadPendingChecklists(object context, bool isOnline, Action<Exception> onError, Action<bool> onUploaded, Action onCancelled = null, bool showLoader = true);
        void ClearPendingChecklists(object context, bool isOnline, Action<Exception> onError, Action<bool> onCleared, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// Takes no isOnline flag, unlike the upload and clear calls above.
        /// </summary>
        void LoadSubmissionRequests(object context, Action<Exception> onError, Action<List<ChecklistSubmissionRequest>> onLoaded, Action onCancelled = null, bool showLoader = true);

        void UpdateFcmTokens();

        /// <summary>
        /// Reports either onOrganisationRequired or onLoadComplete as separate parameterless
        /// callbacks.
        /// </summary>
        void LoadOrganisationsPage(object context, bool isOnline, Action<Exception> onError, Action onOrganisationRequired, Action onLoadComplete, Action onCancelled = null);

        void LoadGeoFences(object context, bool isOnline, Action<Exception> onError, Action<List<GeoFence>> onLoaded, Action onCancelled = null);

        void LoadAssets(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<Asset>> onAssetsLoaded, Action onCancelled = null);

        /// <summary>
        /// The tagged asset members use the v2 TaggedAssetDetailed chosen by the alias. The list
        /// loaders deliver a List, and the single loader delivers one item by taggedAssetId.
        /// </summary>
        void RefreshTaggedAsset(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<TaggedAssetDetailed>> onRefreshed, Action onCancelled = null);
        void LoadAllTaggedAssets(object context, bool isOnline, bool forceRefresh, Action<Exception> onError, Action<List<TaggedAssetDetailed>> onLoaded, Action onCancelled = null, bool showLoader = true);
        void LoadDetailedTaggedAsset(object context, bool isOnline, int taggedAssetId, bool forceRefresh, Action<Exception> onError, Action<TaggedAssetDetailed> onLoaded, Action onCancelled = null, bool showLoader = true);

        void LoadGeocodingApiKey(object context, bool isOnline, Action<Exception> onError, Action<string> onGeocodingApiKeyLoaded, Action onCancelled = null);
        /// <summary>
        /// Takes the query and a token as separate strings. LoadGeocodingApiKey delivers a string
        /// through its own callback.
        /// </summary>
        void LoadGeocodingAddress(object context, bool isOnline, string query, string token, Action<Exception> onError, Action<GeocodingAddress> onGeocodingAddressLoaded, Action onCancelled = null);

        void GenerateWhatsNewPopUp(object context);
        /// <summary>
        /// Takes only the Notification, with no context or callbacks.
        /// </summary>
        void RegisterPendingDispatchNotification(Notification notification);
        /// <summary>
        /// iterativeDispatchNotificationHandler has the same context and Notification shape as this
        /// method's first two parameters. All three outcome callbacks are optional.
        /// </summary>
        void HandleDispatchRequestNotification(object context, Notification notification, Action<object, Notification> iterativeDispatchNotificationHandler, Action onLogOnForDuty = null, Action onRequestRejected = null, Action onRequestCancelled = null);
        void LogOnForDispatch(object context, bool isOnline, int assetId, Action<Exception> onError, Action onLoaded = null, Action onCancelled = null);
        void LogOffDispatch(object context, bool isOnline, Action<Exception> onError, Action onLoaded, Action onCancelled = null);
        /// <summary>
        /// Each dispatch request action takes a request id and an isOnline flag. Each uses a
        /// parameterless onError, not Action&lt;Exception&gt;.
        /// </summary>
        void ReadDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null);
        void AcceptDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null);
        void BeginDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null);
        void PauseDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null);
        void CompleteDispatchRequest(object context, bool isOnline, int dispatchRequestId, Action onLoaded, Action onError = null);
        /// <summary>
        /// Adds a shouldForceCancel flag and an onCancelled to the common dispatch action shape.
        /// </summary>
        void CancelDispatchRequest(object context, bool isOnline, int dispatchRequestId, bool shouldForceCancel, Action onLoaded, Action onError = null, Action onCancelled = null);
        /// <summary>
        /// Adds a reason string and a shouldForceRejection flag to the cancel shape.
        /// </summary>
        void RejectDispatchRequest(object context, bool isOnline, int dispatchRequestId, string reason, bool shouldForceRejection, Action onLoaded, Action onError = null, Action onCancelled = null);
        /// <summary>
        /// Takes the whole DispatchRequest instead of an id.
        /// </summary>
        void SendDispatchComment(object context, bool isOnline, DispatchRequest dispatchRequest, Action onLoaded, Action onError = null, Action onCancelled = null);
        /// <summary>
        /// onLogOffDuty is required. onRemainOnDuty is optional and defaults to null.
        /// </summary>
        void EvaluateDispatchDutyTimer(object context, bool isOnline, Action onLogOffDuty, Action onRemainOnDuty = null);
        void ConfigureDispatchStatusIcon(object context, bool isOnline, object dispatchStatusElement);
        /// <summary>
        /// onProceed is the only callback. The signature has no error or cancel path.
        /// </summary>
        void CheckDispatchStatusBeforeProceeding(object context, bool isOnline, Action onProceed);

        void LoadChecklistSubmissionsByAsset(object context, bool isOnline, int assetId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<ChecklistSubmission>> onLoaded, Action onCancelled = null, bool showLoader = true);
        void LoadChecklistSubmissionsByTemplate(object context, bool isOnline, int checklistSubmissionId, DateTime startDateUtc, DateTime endDateUtc, bool forceRefresh, Action<Exception> onError, Action<List<ChecklistSubmission>> onLoaded, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// Takes the organisation id and an int array alongside the usual flags. It delivers the
        /// same ChecklistTemplatesVersioned type as LoadChecklists.
        /// </summary>
        void LoadChecklistsTemplates(object context, bool isOnline, int organisationId, int[] templatesRequired, bool forceRefresh, Action<Exception> onError, Action<ChecklistTemplatesVersioned> onLoaded, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// The file members chain by type. LoadChecklistFileURLs yields
        /// List&lt;ChecklistFileUrl&gt;, which this method accepts. This method yields a list of
        /// int and HttpContent pairs, which SaveHttpsContentToPath accepts.
        /// </summary>
        void LoadHttpContentsOfChecklistFiles(object context, bool isOnline, List<ChecklistFileUrl> checklistFileUrls, Action<Exception> onError, Action<List<KeyValuePair<int, HttpContent>>> onLoaded, Action onCancelled = null, bool showLoader = true);
        void SaveHttpsContentToPath(object context, bool isOnline, string rootFilePath, List<KeyValuePair<int, HttpContent>> httpContentList, List<ChecklistFile> selectedChecklistFiles, Action<Exception> onError, Action<bool> onLoaded, Action onCancelled = null, bool showLoader = true);
        void LoadChecklistFileURLs(object context, bool isOnline, int organisationId, int[] checklistFileIds, Action<Exception> onError, Action<List<ChecklistFileUrl>> onLoaded, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// Returns synchronously. It takes a ChecklistFile list and a forceRefresh flag and returns
        /// a list of the same type.
        /// </summary>
        List<ChecklistFile> GetMissingDocumentsFromChecklistFiles(object context, List<ChecklistFile> checklistFilesList, bool forceRefresh);
        /// <summary>
        /// Takes a path and an expected size as an int and returns a bool.
        /// </summary>
        bool VerifyLocalDocument(string filePath, int queriedFileSize);
        /// <summary>
        /// Builds a string from a root path and one ChecklistFile. The rootFilePath parameter
        /// matches the one SaveHttpsContentToPath takes.
        /// </summary>
        string GenerateChecklistDocumentLocalFilePath(string rootFilePath, ChecklistFile checklistFile);

        /// <summary>
        /// A single method covers both directions through the enable flag. It reports a
        /// parameterless onEnabled.
        /// </summary>
        void EnableAsset(object context, bool isOnline, int assetId, bool enable, Action<Exception> onError, Action onEnabled, Action onCancelled = null);
        /// <summary>
        /// Sends an AssetDetails and delivers the resulting Core AssetDetailed.
        /// </summary>
        void UpdateAssetDetails(object context, bool isOnline, int assetId, AssetDetails assetDetails, Action<Exception> onError, Action<AssetDetailed> onLoaded, Action onCancelled = null, bool showLoader = true);
        void LoadAssetReadings(object context, bool isOnline, int assetId, Action<Exception> onError, Action<List<AssetReading>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true);
        /// <summary>
        /// Capturing and deleting a reading return the reading list through onLoaded, unlike
        /// expense changes, which return a bool.
        /// </summary>
        void CaptureAssetReading(object context, bool isOnline, AssetReading assetReading, Action<Exception> onError, Action<List<AssetReading>> onLoaded, Action onCancelled = null, bool showLoader = true);
        void DeleteAssetReading(object context, bool isOnline, AssetReading assetReading, Action<Exception> onError, Action<List<AssetReading>> onLoaded, Action onCancelled = null, bool showLoader = true);
        /// <summary>
        /// All four ids are nullable ints, so any of them may be passed as null.
        /// </summary>
        void LoadChecklistSubmission(object context, bool isOnline, int? checklistSubmissionId, int? organisationId, int? checklistTemplateId, int? assetId, bool forceRefresh, Action<Exception> onError, Action<ChecklistSubmission> onLoaded, Action onCancelled = null, bool showLoader = true);
        void LoadAssetIOMappings(object context, bool isOnline, int assetId, Action<Exception> onError, Action<List<AssetIOBaseMap>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true);
        /// <summary>
        /// Takes an AssetIOBaseMap, the element type LoadAssetIOMappings delivers. Its start and
        /// end names carry no Utc suffix, unlike the trip and expense loaders.
        /// </summary>
        void LoadAssetIOData(object context, bool isOnline, int assetId, AssetIOBaseMap assetIOBaseMap, DateTime startDate, DateTime endDate, Action<Exception> onError, Action<List<AssetIOData>> onLoaded, Action onCancelled = null, bool forceRefresh = false, bool showLoader = true);

        /// <summary>
        /// Unlike IPlatformUi.ShowAssetFilterDialog, this takes no title, departments, projects or
        /// filter, only callbacks plus onError.
        /// </summary>
        void ShowAssetFilterDialog(object context, Action<Exception> onError, Action confirmCallback, Action denyCallback = null, bool setAssetFilterAsCurrent = true);
    }
}
