/*
 * Answers configuration lookups from the app's manifest metadata and builds database file paths
 * under the app's personal folder.
 */
using Android.Content;
using Android.Content.PM;
using System;
using System.IO;
using DrataNix.Mobile.Common.Interfaces;

namespace DrataNix.Mobile.Droid.Ui.Helper
{
    public class ConfigurationHelper : IConfigurationHelper
    {
        private readonly ApplicationInfo _applicationInfo;

        public ConfigurationHelper(ApplicationInfo applicationInfo)
        {
            _applicationInfo = applicationInfo;
        }

        public string GetValue(string name)
        {
            // Relies on the ApplicationInfo having been requested with the metadata flag, which
            // Unity.Initialize does when it registers it.
            return _applicationInfo.MetaData.GetString(name);
        }

        public string GetDatabasePath(string databaseName)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), databaseName);
        }
    }
}
