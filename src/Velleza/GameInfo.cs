/*
 * Exposes a fixed build number plus the app's label, version name and package name read from
 * Android's PackageManager; the last three dereference GameActivity.I on every call.
 */
using Android.Content.PM;

namespace Velleza
{
    public static class GameInfo
    {
        public static int Build
        {
            get
            {
                return 20350;
            }
        }
        public static string Name
        {
            get
            {
                ApplicationInfo applicationInfo = GameActivity.I.ApplicationInfo;
                PackageManager packageManager = GameActivity.I.PackageManager;
                return applicationInfo.LoadLabel(packageManager);
            }
        }
        public static string Version
        {
            get
            {
                PackageManager packageManager = GameActivity.I.PackageManager;
                string packageName = GameActivity.I.PackageName;
                // The PackageInfo is wrapped in using so its Java peer is released once the
                // version name has been read.
                using (PackageInfo packageInfo = packageManager.GetPackageInfo(packageName, PackageInfoFlags.MetaData))
                {
                    return packageInfo.VersionName;
                }
            }
        }
        public static string Package
        {
            get
            {
                return GameActivity.I.PackageName;
            }
        }
    }
}
