/*
 * Reads app settings from the Android application metadata and package info and exposes them
 * through IConfigurationClient; each property reads the values afresh when accessed.
 */
using Android.App;
using Android.Content.PM;
using DrataNix.Mobile.Common.Interfaces;

#pragma warning disable 1591

namespace DrataNix.Mobile.Droid.Configuration
{
    public class Client : IConfigurationClient
    {
        private readonly ApplicationInfo _applicationInfo;
        private const string PartnerIdKey = "PartnerId";
        private const string AppCenterSecretKey = "AppCenterSecret";
        

        public Client(ApplicationInfo applicationInfo)
        {
            _applicationInfo = applicationInfo;
        }

        /// <summary>
        /// The key check returns null for a missing entry, since GetInt alone would return 0 for
        /// it.
        /// </summary>
        public int? PartnerId => _applicationInfo.MetaData.ContainsKey(PartnerIdKey)
            ? _applicationInfo.MetaData.GetInt(PartnerIdKey)
            : (int?) null;

        public string AppCenterSecret => _applicationInfo.MetaData.GetString(AppCenterSecretKey);
        public string AppPackageName => _applicationInfo.PackageName;
        /// <summary>
        /// Looks up the version name by package name on every access, using the global application
        /// context.
        /// </summary>
        public string AppVersion => Application.Context.PackageManager.GetPackageInfo(_applicationInfo.PackageName, 0)?.VersionName;
    }
}
