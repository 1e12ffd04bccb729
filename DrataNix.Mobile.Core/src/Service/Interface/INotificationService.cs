/*
 * Declares the push-notification calls for one installed app on one device: registering or
 * updating an installation, and reading or setting its enabled flag. It also covers reading or
 * setting its enabled notification types, keyed by user, device identifier and app name, and
 * configuring an address book mapping for a user. Every call takes the access token and API base
 * URL.
 */
using DrataNix.Api.Model.Enums;
using DrataNix.Api.Model.v3;

namespace DrataNix.Mobile.Core.Service.Interface
{
    public interface INotificationService
    {
        bool RegisterUpdate(AppInstallation deviceInfo, string token, string apiUrl);
        PushNotificationStatus GetRegistrationStatus(int userId, string deviceIdentifier, MobileAppNames appName, string token, string apiUrl);
        bool SetEnabledStatus(int userId, string deviceIdentifier, MobileAppNames appName, bool enabled, string token, string apiUrl);
        bool ConfigureAddressBookMapping(int userId, string token, string apiUrl);
        PushNotificationTypes GetEnabledPushNotificationTypes(int userId, string deviceIdentifier, MobileAppNames appName, string token, string apiUrl);
        bool SetEnabledPushNotificationTypes(int userId, string deviceIdentifier, MobileAppNames appName, PushNotificationTypes notificationTypes, string token, string apiUrl);
    }
}
