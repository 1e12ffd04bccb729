/*
 * Declares the platform-specific user interface operations: loaders, dialogs, toasts,
 * notifications, web and document viewers, sign-out and exception handling, navigation and barcode
 * scanning. Every context parameter is typed as object, so the contract names no platform view
 * type. Results come back through Action callbacks, bool returns or out parameters, never through
 * Task values. SetForegroundState and IsForeground are a setter and query pair for a foreground
 * flag.
 */
using DrataNix.Api.Model;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Enums;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Model;
using DrataNix.Mobile.Ui.Modules;
using ZXing;
using System;
using System.Collections.Generic;
using DrataNix.Api.Model.Enums;

namespace DrataNix.Mobile.Ui
{
    public interface IPlatformUi
    {
        void ShowLoader(object context, string message);
        void HideLoader();
        void ShowInformation(object context, string message, string title, Action dismissCallback = null);
        /// <summary>
        /// Only confirmCallback is required. Button labels default to Yes, No and Maybe. The
        /// neutral label and callback sit beside a showNeutralOption flag that defaults to false.
        /// </summary>
        void ShowConfirmation(object context, string message, string title, Action confirmCallback, Action denyCallback = null, Action neutralCallback = null, bool showNeutralOption = false, bool shouldCancelOnOutsideTouch = true, string yesOption = "Yes", string noOption = "No", string neutralOption = "Maybe");
        void ShowToast(object context, string message);
        void ShowNotification(object context, string message, string title, int notificationId, object pendingIntent = null);
        /// <summary>
        /// The entered text reaches confirmCallback as its string argument. Labels default to
        /// Submit and Cancel.
        /// </summary>
        void ShowInputDialog(object context, string title, string message, string hint, Action<string> confirmCallback, Action denyCallback = null, bool showCancelButton = true, bool cancelOnOutsideTouch = true, string yesOption = "Submit", string noOption = "Cancel");
        void ConfigureAssetAlert(object context, Notification notification);
        void ShowPrivacyPolicy(object context);
        void ShowWebView(object context, string title, string url);
        void LaunchExternalDocumentViewer(string filePath);
        void ShowBaseAppInfoDialog(object context, bool isWhatsNewPopUp = false);
        void HandleUnauthorizedException(object context, Exception ex);
        void LogExceptionAndSignOut(object context, Exception ex);
        void LogExceptionAndContinue(object context, Exception ex);
        void SignOut(object context);
        bool OpenExternalMapLink(object context, double latitude, double longitude, string name);
        void Exit(object context);
        void SetForegroundState(bool isForegroundState);
        bool IsForeground();
        void HideKeyboard(object context);
        void LoadNextChecklistQuestion(object context, ChecklistStages currentStage, bool isCritical = false);
        bool DidConnectivityChange(object context, bool isOnline);
        void HandleInvalidChecklistQuestion(object context);
        bool RefreshDispatchPage(object context);
        void NavigateToLandingPageToHandleNotification(object context);
        void RemoveAllNotificationBanners();
        /// <summary>
        /// Besides the callbacks, this hands back the created view and dialogue as object out
        /// parameters. onSubmit takes a string and a bool, the same types as otp and
        /// isAutoLoginAttempt in ISharedUi.AuthenticateUser.
        /// </summary>
        void RequestOtp(object context, string title, string message, bool isAutoLoginAttempt, Action<string, bool> onSubmit, Action onCancel, out object view, out object dialogue);
        void ConfigureDispatchStatus(object context, object dispatchStatusElement, Action onClickForValidLogonTime, Action onClickForInvalidLogonTime);
        void NavigateToDispatchPage(object context);
        /// <summary>
        /// The scan outcome arrives as a ZXing Result passed to onScanResult.
        /// </summary>
        void LaunchBarcodeScanner(object context, Action<Result> onScanResult);
        /// <summary>
        /// Takes the department and project lists and the AssetFilter to edit.
        /// setAssetFilterAsCurrent defaults to true.
        /// </summary>
        void ShowAssetFilterDialog(object context, string title, List<Department> departments, List<Project> projects, AssetFilter assetFilter, Action confirmCallback, Action denyCallback = null, bool setAssetFilterAsCurrent = true);
    }
}
