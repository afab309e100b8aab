// Stands in for Android.Content (Xamarin.Android): the Context with its services, intents,
// SharedPreferences kept in a file, the package manager's fixed values and the AssetManager that
// reads the program's Assets folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using Android.App;
using Android.Content.PM;
using Android.Content.Res;
using Android.Net.Wifi;

namespace Android.Content
{
    public class Context
    {
        public const string WifiService = "wifi";

        public AssetManager Assets { get; } = new AssetManager();
        public ContentResolver ContentResolver { get; } = new ContentResolver();
        public PackageManager PackageManager { get; } = new PackageManager();
        public string PackageName => "com.example.game";

        /// <summary>
        /// The label comes from the activity's [Activity] attribute, as the manifest would have it.
        /// </summary>
        public ApplicationInfo ApplicationInfo => new ApplicationInfo(GetType().GetCustomAttribute<ActivityAttribute>()?.Label ?? GetType().Name);

        /// <summary>
        /// Each call builds a new object that rereads the file, and the mode is ignored. Android
        /// instead hands out one shared instance per name, so here two objects for the same name do
        /// not see each other's uncommitted changes.
        /// </summary>
        public ISharedPreferences GetSharedPreferences(string name, FileCreationMode mode)
        {
            return new SharedPreferences(name);
        }

        public object GetSystemService(string name)
        {
            return name == WifiService ? new WifiManager() : null;
        }

        public void StartActivity(Intent intent)
        {
            Console.WriteLine($"[Activity] start {intent.Action} {intent.Data}");
        }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";
        public const string CategoryBrowsable = "android.intent.category.BROWSABLE";
        public const string CategoryDefault = "android.intent.category.DEFAULT";

        public Intent(string action, Android.Net.Uri data = null)
        {
            Action = action;
            Data = data;
        }

        public string Action { get; }
        public Android.Net.Uri Data { get; }
    }

    public class ContentResolver { }

    public enum FileCreationMode { Private = 0 }

    public interface ISharedPreferences
    {
        string GetString(string key, string defValue);
        ISharedPreferencesEditor Edit();
    }

    public interface ISharedPreferencesEditor
    {
        ISharedPreferencesEditor PutString(string key, string value);
        ISharedPreferencesEditor Remove(string key);
        bool Commit();
    }

    /// <summary>
    /// Values of one preferences name, read from a JSON file in the data folder when created and
    /// written back on Commit, so they outlive the program. The folder is GAME_DATA_DIR, by default
    /// "data" beside the program.
    /// </summary>
    class SharedPreferences : ISharedPreferences, ISharedPreferencesEditor
    {
        readonly string path;
        readonly Dictionary<string, string> values = new Dictionary<string, string>();

        public SharedPreferences(string name)
        {
            var folder = Environment.GetEnvironmentVariable("GAME_DATA_DIR") ?? Path.Combine(AppContext.BaseDirectory, "data");
            path = Path.Combine(folder, name + ".json");
            if (File.Exists(path))
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path));
        }

        public string GetString(string key, string defValue)
        {
            return values.TryGetValue(key, out var value) ? value : defValue;
        }

        /// <summary>
        /// The editor is this object itself, so PutString and Remove change what GetString returns
        /// at once, before Commit. Android's editor keeps its changes apart until commit or apply.
        /// </summary>
        public ISharedPreferencesEditor Edit() { return this; }

        public ISharedPreferencesEditor PutString(string key, string value)
        {
            values[key] = value;
            return this;
        }

        public ISharedPreferencesEditor Remove(string key)
        {
            values.Remove(key);
            return this;
        }

        /// <summary>
        /// A failed write throws here, where Android's commit returns false.
        /// </summary>
        public bool Commit()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, JsonSerializer.Serialize(values));
            return true;
        }
    }
}

namespace Android.Content.PM
{
    [Flags]
    public enum ConfigChanges { Keyboard = 0x10, KeyboardHidden = 0x20, Orientation = 0x80, ScreenSize = 0x400 }
    public enum ScreenOrientation { SensorLandscape = 6 }
    public enum LaunchMode { SingleTask = 2 }
    public enum PackageInfoFlags { MetaData = 128 }

    public class ApplicationInfo
    {
        readonly string label;
        public ApplicationInfo(string label) { this.label = label; }
        public string LoadLabel(PackageManager pm) { return label; }
    }

    public class PackageManager
    {
        /// <summary>
        /// The package name and flags are ignored, so an unknown name still gets version "1.0".
        /// Android throws NameNotFoundException instead.
        /// </summary>
        public PackageInfo GetPackageInfo(string packageName, PackageInfoFlags flags)
        {
            return new PackageInfo();
        }
    }

    public class PackageInfo : IDisposable
    {
        public string VersionName => "1.0";
        public void Dispose() { }
    }
}

namespace Android.Content.Res
{
    /// <summary>
    /// Opens files under the Assets folder beside the program (src/Assets is copied there).
    /// </summary>
    public class AssetManager
    {
        public Stream Open(string fileName)
        {
            return File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Assets", fileName));
        }
    }
}

namespace Android.Net
{
    public class Uri
    {
        readonly string text;
        Uri(string text) { this.text = text; }
        public static Uri Parse(string uriString) { return new Uri(uriString); }
        public override string ToString() { return text; }
    }
}
