/*
 * Passes exceptions and named events, each with its string properties, straight on to App Center:
 * errors go to Crashes as handled errors, events to App Center Analytics.
 */
using System;
using System.Collections.Generic;
using Microsoft.AppCenter.Crashes;

namespace Velleza.Plugin.AppCenter
{
    /// <summary>
    /// Events and errors to App Center.
    /// </summary>
    public static class Logger
    {
        public static void LogError(Exception exception, Dictionary<string, string> properties)
        {
            Crashes.TrackError(exception, properties);
        }

        public static void LogEvent(string eventName, Dictionary<string, string> properties)
        {
            Microsoft.AppCenter.Analytics.Analytics.TrackEvent(eventName, properties);
        }
    }
}
