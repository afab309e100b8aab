// Stands in for the device facts of Android (Xamarin.Android): Android.OS.Build and Bundle,
// Settings.Secure, the WifiManager's connection info and the linker's Preserve attribute. The
// values are fixed plain ones, as a device that shares nothing would give.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.OS
{
    public class Bundle
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void PutString(string key, string value) { values[key] = value; }
        public void PutDouble(string key, double value) { values[key] = value; }
        public override string ToString() { return "Bundle[{" + string.Join(", ", values.Select(v => v.Key + "=" + v.Value)) + "}]"; }
    }

    public static class Build
    {
        public static string Serial => "unknown";
        public static string Board => "unknown";
        public static string Brand => "generic";
        public static string CpuAbi => "arm64-v8a";
        public static string Device => "generic";
        public static string Display => "unknown";
        public static string Host => "localhost";
        public static string Id => "unknown";
        public static string Manufacturer => "unknown";
        public static string Model => "generic";
        public static string Product => "generic";
        public static string Tags => "release-keys";
        public static string Type => "user";
        public static string User => "unknown";
    }
}

namespace Android.Provider
{
    public static class Settings
    {
        public static class Secure
        {
            public const string AndroidId = "android_id";

            public static string GetString(ContentResolver resolver, string name)
            {
                return name == AndroidId ? "0123456789abcdef" : null;
            }
        }
    }
}

namespace Android.Net.Wifi
{
    public class WifiManager
    {
        public WifiInfo ConnectionInfo { get; } = new WifiInfo();
    }

    public class WifiInfo
    {
        /// <summary>
        /// What Android gives apps since version 6 instead of the real address.
        /// </summary>
        public string MacAddress => "02:00:00:00:00:00";
    }
}

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.All)]
    public class PreserveAttribute : Attribute
    {
        public bool AllMembers { get; set; }
    }
}
