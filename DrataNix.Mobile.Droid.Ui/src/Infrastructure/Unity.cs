/*
 * Builds the app-wide Unity container once, registering the platform objects, a SQLite connection,
 * an HTTP client, and the storage clients, providers and services the app resolves. Clients and
 * providers use a container-controlled lifetime, so each resolves to one shared instance. Services
 * have no lifetime manager, so each resolve gets a new one. Initialize must run before anything
 * reads Container. Later calls return early and leave the existing registrations untouched, even
 * if they pass a different database path.
 */
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Runtime;
using SQLite;
using DrataNix.Mobile.Droid.Configuration;
using DrataNix.Mobile.Common.Interfaces;
using DrataNix.Mobile.Core.Service.Interface;
using DrataNix.Mobile.Core.Service;
using Unity;
using Unity.Lifetime;
using DrataNix.Mobile.Core.Providers.Interface;
using DrataNix.Mobile.Core.Providers;
using DrataNix.Mobile.Droid.Ui.Helper;
namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public static class Unity
    {
        /// <summary>
        /// Stays null until Initialize runs, so resolving from it earlier fails with a null
        /// reference.
        /// </summary>
        public static UnityContainer Container { get; private set; }

        public static void Initialize(Context sender, string databasePath)
        {
            // Returns early on repeat calls, so any databasePath passed after the first call is
            // ignored.
            if (Container != null)
                return;
            Container = new UnityContainer();
            // Requesting PackageInfoFlags.MetaData makes the returned ApplicationInfo carry the
            // manifest metadata bundle that ConfigurationHelper.GetValue reads.
            var applicationInfo = sender.PackageManager.GetApplicationInfo(sender.ApplicationContext.PackageName, PackageInfoFlags.MetaData);
            // A missing package info or version name becomes an empty string, which later leaves
            // the HTTP header value empty.
            var version = Application.Context.PackageManager.GetPackageInfo(applicationInfo.PackageName, 0)?.VersionName ?? string.Empty;

            // RegisterInstance stores these exact objects, so every resolve of the shared
            // preferences or the ApplicationInfo returns the same object.
            Container.RegisterInstance(AndroidX.Preference.PreferenceManager.GetDefaultSharedPreferences(sender.ApplicationContext));
            Container.RegisterInstance(applicationInfo);
            // One SQLite connection serves every resolver; the true argument makes sqlite-net
            // store DateTime values as ticks.
            var database = new SQLiteConnection(databasePath, true);
            Container.RegisterInstance(database);
            // With ContainerControlledLifetimeManager the container builds the instance on first
            // resolve and returns that same object afterwards, filling constructor parameters from
            // these registrations.
            Container.RegisterType<IConfigurationClient, Client>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IConfigurationHelper, ConfigurationHelper>(new ContainerControlledLifetimeManager());
            // ConfigurationHelper gets the ApplicationInfo registered above through its
            // constructor.
            Container.RegisterType<ILogger, Logger>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Ui.IPlatformUi, PlatformUi>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IStringClient, DrataNix.Mobile.Storage.StringClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IFavouriteClient, DrataNix.Mobile.Storage.FavouriteClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.INotificationClient, DrataNix.Mobile.Storage.NotificationClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IChecklistClient, DrataNix.Mobile.Storage.ChecklistClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IChecklistAnswerClient, DrataNix.Mobile.Storage.ChecklistAnswerClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IChecklistProgressClient, DrataNix.Mobile.Storage.ChecklistProgressClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IChecklistSubmissionRequestClient, DrataNix.Mobile.Storage.ChecklistSubmissionRequestClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IAssetClient, DrataNix.Mobile.Storage.AssetClient>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Ui.ISharedUi, DrataNix.Mobile.Ui.SharedUi>(new ContainerControlledLifetimeManager());
            Container.RegisterType<DrataNix.Mobile.Storage.Interface.IDispatchRequestClient, DrataNix.Mobile.Storage.DispatchRequestClient>(new ContainerControlledLifetimeManager());

            // With version 2.3.1 the value is TGMobile/2.3.1 (Android); with no version it is an
            // empty string.
            var headerValue = !string.IsNullOrEmpty(version)
                ? $"TGMobile/{version} (Android)"
                : string.Empty;

            // The HTTP client is created right away and registered as a single instance, so every
            // type that depends on IHttpClient gets this one object.
            Container.RegisterInstance<DrataNix.Mobile.Core.Utils.Http.IHttpClient>(new DrataNix.Mobile.Core.Utils.Http.ResilientHttpClientFactory().CreateResilientHttpClient(headerValue));
            // Providers are single instances, so any state they keep is shared by every service
            // that uses them.
            Container.RegisterType<IOrganisationProvider, OrganisationProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IAssetProvider, AssetProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IUserProvider, UserProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IFavouriteProvider, FavouriteProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IAssetExpenseProvider, AssetExpenseProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IAssetExpenseTypeProvider, AssetExpenseTypeProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IDriverProvider, DriverProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IProjectProvider, ProjectProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IDepartmentProvider, DepartmentProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<ISettingProvider, SettingProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IApiProvider, ApiProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<INotificationProvider, NotificationProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<ITripProvider, TripProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IChecklistProvider, ChecklistProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IGeoFenceProvider, GeoFenceProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<ITaggedAssetProvider, TaggedAssetProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IGeocodingProvider, GeocodingProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IDispatchProvider, DispatchProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IAssetReadingProvider, AssetReadingProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IAssetTelemetryProvider, AssetTelemetryProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IChecklistFileProvider, ChecklistFileProvider>(new ContainerControlledLifetimeManager());
            Container.RegisterType<IAssetFilterProvider, AssetFilterProvider>(new ContainerControlledLifetimeManager());

            // Services are registered without a lifetime manager, so Unity creates a new one on
            // each resolve, while the providers injected into them stay shared.
            Container.RegisterType<IUserService, UserService>();

            Container.RegisterType<IOrganisationService, OrganisationService>();
            Container.RegisterType<IAssetService, AssetService>();
            Container.RegisterType<IAssetExpenseService, AssetExpenseService>();
            Container.RegisterType<IAssetExpenseTypeService, AssetExpenseTypeService>();
            Container.RegisterType<IDriverService, DriverService>();
            Container.RegisterType<IProjectService, ProjectService>();
            Container.RegisterType<IDepartmentService, DepartmentService>();
            Container.RegisterType<IApiService, ApiService>();
            Container.RegisterType<INotificationService, NotificationService>();
            Container.RegisterType<ITripService, TripService>();
            Container.RegisterType<IChecklistService, ChecklistService>();
            Container.RegisterType<IGeoFenceService, GeoFenceService>();
            Container.RegisterType<ITaggedAssetService, TaggedAssetService>();
            Container.RegisterType<IGeocodingService, GeocodingService>();
            Container.RegisterType<IDispatchService, DispatchService>();
            Container.RegisterType<IAssetReadingService, AssetReadingService>();
            Container.RegisterType<IChecklistFileService, ChecklistFileService>();
        }
    }
}
