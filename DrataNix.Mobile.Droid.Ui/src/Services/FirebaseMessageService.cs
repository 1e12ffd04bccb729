/*
 * Receives Firebase Cloud Messaging token updates and data messages for the app. A new token is
 * handed to ISharedUi. Each data message first initialises the Unity container with the app
 * context and database path and resolves the providers, then turns the payload into a
 * Notification. A payload that can't be parsed is tracked in App Center analytics and dropped.
 * Otherwise the notification is registered as a pending dispatch (types 4 and 8, app in
 * background) or shown as an in-app alert (app in foreground), and then saved through
 * INotificationProvider.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Android.App;
using Firebase.Messaging;
using Microsoft.AppCenter.Analytics;
using Plugin.CurrentActivity;
using DrataNix.Mobile.Common.Models;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Infrastructure;
using DrataNix.Mobile.Ui;
using Unity;
using Notification = DrataNix.Mobile.Common.Models.Notification;

namespace DrataNix.Mobile.Droid.Ui.Services
{
    [Service]
    [IntentFilter(new[] { "com.google.firebase.MESSAGING_EVENT" })]
    public class FirebaseMessageService : FirebaseMessagingService
    {
        #region Properties

        protected IPlatformUi PlatformUi { get; set; }
        protected INotificationProvider NotificationProvider { get; set; }
        protected IUserProvider UserProvider { get; set; }
        protected ISharedUi SharedUi { get; set; }

        #endregion Properties

        #region Variables

        private const string LogTag = "FirebaseMessageService";
        private const string DatabaseName = "DrataNixDatabase.db3";

        // Static, so one cached path is shared across calls and instances; it is built on first
        // use by GetAndroidDbPath.
        private static string _dbPath;

        #endregion Variables

        #region Event Handlers

        public override void OnNewToken(string token)
        {
            base.OnNewToken(token);

            // Only SharedUi is resolved for a token refresh, and the container is not initialised
            // here, unlike in OnMessageReceived.
            SharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>();

            Android.Util.Log.Debug(LogTag, "Refreshed token: " + token);

            SharedUi.SetLatestFcmToken(token);
        }

        public override void OnMessageReceived(RemoteMessage message)
        {
            // The container is initialised on every message, before anything is resolved from it,
            // with the application context and the cached database path.
            Infrastructure.Unity.Initialize(ApplicationContext, GetAndroidDbPath());

            PlatformUi = Infrastructure.Unity.Container.Resolve<IPlatformUi>();
            NotificationProvider = Infrastructure.Unity.Container.Resolve<INotificationProvider>();
            UserProvider = Infrastructure.Unity.Container.Resolve<IUserProvider>();
            SharedUi = Infrastructure.Unity.Container.Resolve<ISharedUi>();

            Android.Util.Log.Debug(LogTag, "From: " + message.From);
            Android.Util.Log.Debug(LogTag, $"Data: {message.Data}");

            // Null means a required key was missing or malformed; the message is then dropped
            // without saving.
            var notification = BuildNotification(message.Data);
            if (notification == null)
            {
                return;
            }

            // The notification is saved after the UI handling, including when that handling shows
            // nothing.
            HandleNotificationBehaviour(notification);

            var result = NotificationProvider.Save(notification);
            Android.Util.Log.Debug(LogTag, $"Saved notification outcome: {result}");
        }

        #endregion Event Handlers

        #region Methods

        private void HandleNotificationBehaviour(Notification notification)
        { 
            bool isApplicationInBackground = IsApplicationInTheBackground();
            if (isApplicationInBackground)
            {
                // In the background only types 4 and 8 are registered as pending dispatches; other
                // types are only saved.
                if (notification.TypeId == 4 || notification.TypeId == 8)
                {
                    SharedUi.RegisterPendingDispatchNotification(notification);
                }
            }
            else
            {
                var currentActivity = CrossCurrentActivity.Current.Activity;
                // No in-app alert is shown over the login or organisations screens, but
                // OnMessageReceived still saves the notification.
                if (currentActivity is LoginActivity || currentActivity is OrganisationsActivity)
                {
                    return;
                }

                SharedUi.ConfigureInAppAlert(currentActivity, notification);
            }           
        }

        private static bool IsApplicationInTheBackground()
        {
            // GetMyMemoryState fills the new RunningAppProcessInfo with this process's state. Any
            // importance other than Foreground, such as Visible, counts as background.
            var myProcess = new Android.App.ActivityManager.RunningAppProcessInfo();
            Android.App.ActivityManager.GetMyMemoryState(myProcess);

            bool isInBackground = myProcess.Importance != Importance.Foreground;
            return isInBackground;
        }

        private static string GetAndroidDbPath()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                // The MyDocuments folder joined with DrataNixDatabase.db3; computed once and then
                // reused.
                _dbPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), DatabaseName);
            }

            return _dbPath;
        }

        private static Notification BuildNotification(IDictionary<string, string> data)
        {
            try
            {
                // ServerCode, UserId, TypeId, Title and Message are read by indexer, so they must
                // be present; a missing key or a non-numeric UserId or TypeId throws and is caught
                // below. EventId, TripId and both time values default to 0 when absent. The
                // nullable ids and coordinates stay null, and the three destination texts default
                // to empty strings. DestinationDispatchRequestId is read from the key
                // DestinationDispatchId.
                var notification = new Notification
                {
                    ServerCode = data["ServerCode"],
                    UserId = int.Parse(data["UserId"]),
                    OrganisationId = ProcessDictionaryPairInt(data, "OrganisationId"),
                    TypeId = int.Parse(data["TypeId"]),
                    EventId = ProcessDictionaryPairInt(data, "EventId") ?? 0,
                    AssetId = ProcessDictionaryPairInt(data, "AssetId"),
                    Latitude = ProcessDictionaryPairDouble(data, "Latitude"),
                    Longitude = ProcessDictionaryPairDouble(data, "Longitude"),
                    Title = data["Title"],
                    Message = data["Message"],
                    TripId = ProcessDictionaryPairInt(data, "TripId") ?? 0,
                    ReceiveTime = DateTime.Now.ToLocalTime(),
                    ActionedTime = DrataNix.Mobile.Common.Utilities.Time.GetLocalDateTimeFromDmeSeconds(ProcessDictionaryPairInt(data, "ActionedTime") ?? 0),
                    Read = false,
                    DestinationDispatchRequestId = ProcessDictionaryPairInt(data, "DestinationDispatchId"),
                    DestinationDispatchDescription = data.TryGetValue("DestinationDispatchDescription", out var destinationDescription) ? destinationDescription : string.Empty,
                    DateTimeUtc = DrataNix.Mobile.Common.Utilities.Time.GetLocalDateTimeFromDmeSeconds(ProcessDictionaryPairInt(data, "DateTimeUtcSeconds") ?? 0),
                    DestinationDispatchLocationText = data.TryGetValue("DestinationDispatchLocationText", out var destinationLocationText) ? destinationLocationText : string.Empty,
                    DestinationDispatchReason = data.TryGetValue("DestinationDispatchReason", out var destinationReason) ? destinationReason : string.Empty
                };

                return notification;
            }
            catch (Exception e)
            {
                // Any failure is reported to App Center analytics with the exception text and
                // logged. Returning null tells OnMessageReceived to drop the message.
                Analytics.TrackEvent(
                    "FMS: Notification build failure - error parsing payload",
                    new Dictionary<string, string> { { "exception", e.ToString() } });
                Android.Util.Log.Debug(LogTag, $"Notification Build Exception: {e}");

                return null;
            }
        }

        private static int? ProcessDictionaryPairInt(IDictionary<string, string> data, string key)
        {
            // Absent or unparsable values give null: "42" gives 42, while "4.2" or "" gives null.
            return data.TryGetValue(key, out var value) ? int.TryParse(value, out var valueInt) ? valueInt : (int?)null : null;
        }

        private static double? ProcessDictionaryPairDouble(IDictionary<string, string> data, string key)
        {
            // Parsing uses the invariant culture, so "-33.9" gives -33.9 under any device locale,
            // while "-33,9" gives null.
            return data.TryGetValue(key, out var value) ? double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var valueDouble) ? valueDouble : (double?)null : null;
        }

        #endregion Methods
    }
}
