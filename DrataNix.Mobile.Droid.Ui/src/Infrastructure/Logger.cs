/*
 * Forwards events to App Center Analytics and handled exceptions, with optional string properties,
 * to App Center Crashes, behind the app's ILogger interface.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using DrataNix.Mobile.Common.Interfaces;

namespace DrataNix.Mobile.Droid.Ui.Infrastructure
{
    public class Logger : ILogger
    {
        public void LogEvent(string message)
        {
            Analytics.TrackEvent(message);
        }

        public void LogError(Exception ex, Dictionary<string, string> sundryData = null)
        {
            Crashes.TrackError(ex, sundryData);
        }
    }
}
