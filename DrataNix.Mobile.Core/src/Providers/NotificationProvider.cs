/*
 * Connects push-notification features to three back ends: the notification service for server-side
 * registration and preferences, the notification client for locally kept notifications, and the
 * string store for FCM tokens. Server calls pass the authenticated user's id with the access token
 * and API URL from the user provider. Local notification calls are keyed by user id and the
 * current API's code. FCM tokens are stored as JSON strings under the current or last token key,
 * per user id, with 0 used when nobody is signed in.
 */
using System.Collections.Generic;
using DrataNix.Api.Model.v3;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Storage.Interface;
using Newtonsoft.Json;
using DrataNix.Api.Model.Enums;
using DrataNix.Mobile.Common.Enums;

namespace DrataNix.Mobile.Core.Providers
{
    public class NotificationProvider : BaseProvider, INotificationProvider
    {
        private readonly INotificationClient _notificationClient;
        private readonly INotificationService _notificationService;

        private readonly IUserProvider _userProvider;
        private readonly IApiProvider _apiProvider;
        private readonly IStringClient _stringClient;

        public NotificationProvider(
            INotificationClient notificationClient,
            INotificationService notificationService,

            IUserProvider userProvider,
            IApiProvider apiProvider,
            IStringClient stringClient,
            ILogger logger) : base(logger)
        {
            _notificationClient = notificationClient;
            _notificationService = notificationService;

            _userProvider = userProvider;
            _apiProvider = apiProvider;
            _stringClient = stringClient;
        }

        /// <summary>
        /// Passes the device details straight to the service and returns its success flag.
        /// </summary>
        public bool RegisterUpdateDevice(AppInstallation deviceInfo)
        {
            return _notificationService.RegisterUpdate(deviceInfo,
                _userProvider.GetAccessToken(),
                _userProvider.GetApiUrl());
        }

        /// <summary>
        /// Unlike LoadAll, this has no authentication check and reads the authenticated user's id
        /// directly.
        /// </summary>
        public PushNotificationStatus GetRegistrationStatus(string deviceIdentifier, MobileAppNames appName)
        {
            return _notificationService.GetRegistrationStatus(_userProvider.GetAuthenticatedUser().Id, deviceIdentifier, appName,
                _userProvider.GetAccessToken(),
                _userProvider.GetApiUrl());
        }

        public bool SetEnabledStatus(string deviceIdentifier, MobileAppNames appName, bool enabled)
        {
            return _notificationService.SetEnabledStatus(_userProvider.GetAuthenticatedUser().Id, deviceIdentifier, appName, enabled,
                _userProvider.GetAccessToken(),
                _userProvider.GetApiUrl());
        }

        /// <summary>
        /// Any exception, including the not-authenticated one thrown here, is swallowed and turned
        /// into an empty list, so callers cannot tell a failure from no notifications.
        /// </summary>
        public List<Notification> LoadAll()
        {
            try
            {
                if (!_userProvider.IsAuthenticated())
                    throw new UserNotAuthenticatedException();

                // Notifications are scoped by both the user and the API currently selected in the
                // API provider.
                var notifications = _notificationClient.LoadAll(_userProvider.GetAuthenticatedUser().Id, _apiProvider.CurrentApi.Code);
                return notifications;
            }
            catch
            {
                return new List<Notification>();
            }
        }

        /// <summary>
        /// Returns false instead of throwing when the client fails; no user check is made because
        /// the notification itself is passed in.
        /// </summary>
        public bool Save(Notification notification)
        {
            try
            {
                _notificationClient.Save(notification);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Like LoadAll, an unauthenticated user or a client error yields false rather than an
        /// exception.
        /// </summary>
        public bool DeleteRead()
        {
            try
            {
                if (!_userProvider.IsAuthenticated())
                    throw new UserNotAuthenticatedException();

                _notificationClient.DeleteRead(_userProvider.GetAuthenticatedUser().Id, _apiProvider.CurrentApi.Code);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A token saved while signed out goes under user id 0, so it is later found only by
        /// passing 0 to GetCurrentFcmToken or by reading while still signed out.
        /// </summary>
        public void SetCurrentFcmToken(string fcmToken)
        {
            var serializedFcmToken = SerializeFcmToken(fcmToken);
            var authenticatedUserId = _userProvider.IsAuthenticated() ? _userProvider.GetAuthenticatedUser().Id : 0;
            _stringClient.Save(authenticatedUserId, StorageKeys.CurrentFcmToken, serializedFcmToken);
        }

        public string GetCurrentFcmToken(int? userId = null)
        {
            // An explicit userId wins; otherwise the signed-in user's id is used, or 0 when nobody
            // is signed in, matching the id chosen by the setters.
            var authenticatedUserId = userId != null ? (int)userId : (_userProvider.IsAuthenticated() ? _userProvider.GetAuthenticatedUser().Id : 0);
            var serializedFcmToken = _stringClient.Load(authenticatedUserId, StorageKeys.CurrentFcmToken);
            return DeserializeFcmToken(serializedFcmToken);
        }

        public void SetLastFcmToken(string fcmToken)
        {
            var serializedFcmToken = SerializeFcmToken(fcmToken);
            var authenticatedUserId = _userProvider.IsAuthenticated() ? _userProvider.GetAuthenticatedUser().Id : 0;
            _stringClient.Save(authenticatedUserId, StorageKeys.LastFcmToken, serializedFcmToken);
        }

        public string GetLastFcmToken(int? userId = null)
        {
            var authenticatedUserId = userId != null ? (int)userId : (_userProvider.IsAuthenticated() ? _userProvider.GetAuthenticatedUser().Id : 0);
            var serializedFcmToken = _stringClient.Load(authenticatedUserId, StorageKeys.LastFcmToken);
            return DeserializeFcmToken(serializedFcmToken);
        }

        public bool ConfigureAddressBookMapping()
        {
            return _notificationService.ConfigureAddressBookMapping(_userProvider.GetAuthenticatedUser().Id, _userProvider.GetAccessToken(), _userProvider.GetApiUrl());
        }

        public PushNotificationTypes GetEnabledPushNotificationTypes(string deviceIdentifier, MobileAppNames appName)
        {
            return _notificationService.GetEnabledPushNotificationTypes(
                _userProvider.GetAuthenticatedUser().Id,
                deviceIdentifier, 
                appName,
                _userProvider.GetAccessToken(),
                _userProvider.GetApiUrl());
        }
        
        public bool SetEnabledPushNotificationTypes(string deviceIdentifier, MobileAppNames appName, PushNotificationTypes notificationTypes)
        {
            return _notificationService.SetEnabledPushNotificationTypes(
                _userProvider.GetAuthenticatedUser().Id,
                deviceIdentifier,
                appName,
                notificationTypes,
                _userProvider.GetAccessToken(),
                _userProvider.GetApiUrl());
        }

        /// <summary>
        /// A missing entry (null) yields null instead of going to the JSON parser; otherwise the
        /// stored JSON string literal is turned back into the raw token.
        /// </summary>
        private string DeserializeFcmToken(string serializedFcmToken)
        {
            if (serializedFcmToken != null)
            {
                return JsonConvert.DeserializeObject<string>(serializedFcmToken);
            }

            return null;
        }

        /// <summary>
        /// Null is saved as null so the reader returns null; any other token is wrapped as a JSON
        /// string, so abc is stored as "abc" with the quotes.
        /// </summary>
        private string SerializeFcmToken(string fcmToken)
        {
            if (fcmToken != null)
            {
                var serializedInstallationInfo = JsonConvert.SerializeObject(fcmToken);
                return serializedInstallationInfo;
            }

            return null;
        }
    }
}
