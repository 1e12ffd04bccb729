/*
 * Base Android activity that, when created, sets up the Unity container with a database path and
 * resolves a fixed set of providers into protected properties for subclasses. Subclasses then open
 * other screens through NavigateTo, which passes an optional string parameter and slide
 * animations. The exception helpers send authentication failures to sign-out and the login screen,
 * and report other errors to App Center Crashes with the current API code, organisation id and
 * user id. OnPause cancels in-app notifications. The properties stay null until OnCreate has run,
 * which is why the sign-out paths use null-conditional calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Gms.Common;
using Android.Graphics;
using Android.OS;
using Android.Preferences;
using Android.Provider;
using Android.Util;
using Android.Views;
using Android.Views.InputMethods;
using AndroidX.AppCompat.App;
using AndroidX.Core.App;
using Java.Lang;
using Java.Util.Zip;
using Microsoft.AppCenter.Crashes;
using Plugin.CurrentActivity;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Common.Utilities;
using DrataNix.Mobile.Core;
using DrataNix.Mobile.Core.Infrastructure;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Droid.Ui.Activities;
using DrataNix.Mobile.Droid.Ui.Adapters;
using DrataNix.Mobile.Ui;
using Unity;
using Exception = System.Exception;
using File = Java.IO.File;
using Object = Java.Lang.Object;
using String = System.String;
using Toolbar = AndroidX.AppCompat.Widget.Toolbar;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class BaseActivity : AndroidX.AppCompat.App.AppCompatActivity
    {
        private const string DatabaseName = "DrataNixDatabase.db3";

        protected IUserProvider UserProvider { get; private set; }
        protected IConfigurationClient ConfigurationClient { get; private set; }
        protected ISharedUi SharedUi { get; set; }
        protected IPlatformUi PlatformUi { get; set; }
        protected IApiProvider ApiProvider { get; set; }
        protected INotificationProvider NotificationProvider { get; set; }
        protected IOrganisationProvider OrganisationProvider { get; set; }
        protected ITripProvider TripProvider { get; set; }
        protected IAssetProvider AssetProvider { get; set; }
        protected IChecklistProvider ChecklistProvider { get; set; }
        protected IGeoFenceProvider GeoFenceProvider { get; set; }
        protected ITaggedAssetProvider TaggedAssetProvider { get; set; }
        protected ISettingProvider SettingProvider { get; set; }
        protected IGeocodingProvider GeocodingProvider { get; set; }
        protected IDispatchProvider DispatchProvider { get; set; }
        protected ILogger Logger { get; set; }

        /// <summary>
        /// Static, so the path is worked out once per process and shared by every activity derived
        /// from this class.
        /// </summary>
        private static string _dbPath;

        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);
            // Registers this activity with the CurrentActivity plugin, so code that depends on the
            // plugin can reach the foreground activity.
            CrossCurrentActivity.Current.Init(this, bundle);

            // Must run before the Resolve calls below, because it sets up the container that they
            // read from.
            Unity.Initialize(this, GetAndroidDbPath());

            UserProvider = Unity.Container.Resolve<IUserProvider>();
            ConfigurationClient = Unity.Container.Resolve<IConfigurationClient>();
            SharedUi = Unity.Container.Resolve<ISharedUi>();
            PlatformUi = Unity.Container.Resolve<IPlatformUi>();
            ApiProvider = Unity.Container.Resolve<IApiProvider>();
            NotificationProvider = Unity.Container.Resolve<INotificationProvider>();
            OrganisationProvider = Unity.Container.Resolve<IOrganisationProvider>();
            TripProvider = Unity.Container.Resolve<ITripProvider>();
            AssetProvider = Unity.Container.Resolve<IAssetProvider>();
            ChecklistProvider = Unity.Container.Resolve<IChecklistProvider>();
            GeoFenceProvider = Unity.Container.Resolve<IGeoFenceProvider>();
            TaggedAssetProvider = Unity.Container.Resolve<ITaggedAssetProvider>();
            SettingProvider = Unity.Container.Resolve<ISettingProvider>();
            GeocodingProvider = Unity.Container.Resolve<IGeocodingProvider>();
            DispatchProvider = Unity.Container.Resolve<IDispatchProvider>();
            Logger = Unity.Container.Resolve<ILogger>();
        }

        protected override void OnPause()
        {
            base.OnPause();

            var notificationManager = NotificationManagerCompat.From(this);

            // Cancels a run of consecutive ids that starts at the in-app base id. For example, a
            // base of 100 and a count of 3 cancels 100, 101 and 102. The count is read again on
            // each pass of the loop.
            for (var i = 0; i < Common.Utilities.NotificationManager.GetNotificationCount(); i++)
            {
                notificationManager.Cancel(Common.Utilities.NotificationManager.GetInAppNotificationId() + i);
            }
        }

        public void HandleUnauthorizedException(Exception ex)
        {
            // Any other exception is ignored here, with no logging and no sign-out.
            if (!(ex is UserNotAuthenticatedException))
            {
                return;
            }

            // The null-conditional call allows this to run before OnCreate has filled
            // UserProvider, which then skips only the sign-out.
            UserProvider?.SignOut();

            NavigateTo(typeof(LoginActivity));

            // Finishing stops the Back button from returning to a screen that needs a signed-in
            // user.
            this.Finish();
        }

        public void LogExceptionAndSignOut(Exception ex)
        {
            // Authentication failures are not reported to Crashes. They only cause sign-out and
            // navigation.
            if (ex is UserNotAuthenticatedException)
            {
                HandleUnauthorizedException(ex);
                return;
            }

            // This call cannot throw. Any value that cannot be read comes back as "??", so the
            // crash report is always sent.
            CollectSessionInfo(out var api, out var orgId, out var userId);

            Crashes.TrackError(ex, new Dictionary<string, string>
            {
                { "api", api },
                { "orgId", orgId },
                { "userId", userId },
            });

            UserProvider?.SignOut();

            NavigateTo(typeof(LoginActivity));

            this.Finish();
        }

        /// <summary>
        /// Reports the error with no session properties, and leaves the user signed in on the
        /// current screen.
        /// </summary>
        public void LogExceptionAndContinue(Exception ex)
        {
            Crashes.TrackError(ex);
        }

        public void SignOut()
        {
            // Unlike the exception paths, an explicit sign-out also clears the stored last
            // password.
            UserProvider?.ClearLastPassword();
            UserProvider?.SignOut();

            NavigateTo(typeof(LoginActivity));

            this.Finish();
        }

        protected void NavigateTo(Type activity, string parameter = null, int enterAnimation = Resource.Animation.slide_in_right, int exitAnimation = Resource.Animation.slide_out_left, bool shouldClearBackStack = false, bool isFinishCurrent = false)
        {
            var intent = new Android.Content.Intent(this, activity);

            if (shouldClearBackStack)
            {
                // SetFlags replaces any existing flags on the intent. ClearTop removes the
                // activities above an existing instance of the target.
                intent.SetFlags(ActivityFlags.ClearTop);
            }

            if (parameter != null)
            {
                // The receiving activity must read the extra under this exact key.
                intent.PutExtra("SerializedParameter", parameter);
            }

            StartActivity(intent);
            // Must come right after StartActivity so that the enter and exit animations apply to
            // this transition.
            OverridePendingTransition(enterAnimation, exitAnimation);

            if (isFinishCurrent)
            {
                // Finishing after the start call removes the current screen from the back stack.
                Finish();
            }
        }

        private string GetAndroidDbPath()
        {
            if (string.IsNullOrEmpty(_dbPath))
            {
                // The database file is placed in the personal documents folder as returned by
                // System.Environment.
                _dbPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), DatabaseName);
            }

            return _dbPath;
        }

        /// <summary>
        /// Each value has its own try block, so a getter that throws loses only its own value. For
        /// example, a null current organisation yields orgId "??" while api and userId are still
        /// read.
        /// </summary>
        private void CollectSessionInfo(out string api, out string orgId, out string userId)
        {
            try
            {
                api = ApiProvider?.CurrentApi?.Code ?? "??";
            }
            catch
            {
                api = "??";
            }

            try
            {
                orgId = OrganisationProvider?.GetCurrentOrganisation()?.Id.ToString() ?? "??";
            }
            catch
            {
                orgId = "??";
            }

            try
            {
                userId = UserProvider?.GetAuthenticatedUser()?.Id.ToString() ?? "??";
            }
            catch
            {
                userId = "??";
            }
        }
    }
}
