/*
 * Reads configuration values from the Android application's manifest metadata bundle and exposes
 * them through IConfigurationClient.
 */
using Android.Content.PM;
using DrataNix.Mobile.Common.Interfaces;

namespace DrataNix.Mobile.Droid.Configuration;

public class Client : IConfigurationClient
{
    private readonly ApplicationInfo _applicationInfo;

    private const string PartnerIdKey = "PartnerId";

    private const string AppCenterSecretKey = "AppCenterSecret";

    public Client(ApplicationInfo applicationInfo)
    {
        _applicationInfo = applicationInfo;
    }

    public int? PartnerId
    {
        get
        {
            // The key check lets a missing entry come back as null, since GetInt alone would
            // return 0 for a missing key.
            if (_applicationInfo.MetaData.ContainsKey(PartnerIdKey)) return _applicationInfo.MetaData.GetInt(PartnerIdKey);

            return null;
        }
    }

    /// <summary>
    /// GetString returns null when the key is absent.
    /// </summary>
    public string AppCenterSecret => _applicationInfo.MetaData.GetString(AppCenterSecretKey);
}
