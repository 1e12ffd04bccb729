/*
 * Declares push-notification setup for a device identifier and app name. It registers or updates
 * the installation, reads and sets its enabled status and enabled notification types, and saves a
 * notification. It also keeps a current and a last FCM token, whose getters take an optional user
 * id.
 */
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Models;

namespace DrataNix.Mobile.Core.Providers.Interface
{
    public interface INotificationProvider
    {
        bool RegisterUpdateDevice(AppInstallation deviceInfo);
        PushNotificationStatus GetRegistrationStatus(string deviceIdentifier, MobileAppNames appName);
        bool SetEnabledStatus(string deviceIdentifier, MobileAppNames appName, bool enabled);
        bool Save(Notification notification);
        void SetCurrentFcmToken(string fcmToken);
        string GetCurrentFcmToken(int? userId = null);
        void SetLastFcmToken(string fcmToken);
        string GetLastFcmToken(int? userId = null);
        bool ConfigureAddressBookMapping();
        PushNotificationTypes GetEnabledPushNotificationTypes(string deviceIdentifier, MobileAppNames appName);
        bool SetEnabledPushNotificationTypes(string deviceIdentifier, MobileAppNames appName, PushNotificationTypes notificationTypes);
    }
}
