// Stand-in for Xam.Plugin.DeviceInfo (Plugin.DeviceInfo): this machine's platform, OS version and name;
// AppVersion is android:versionName of the app's manifest, copied beside the program.
using System;
using System.IO;
using System.Xml.Linq;

namespace Plugin.DeviceInfo
{
    public static class CrossDeviceInfo
    {
        public static DeviceInfoImplementation Current { get; } = new DeviceInfoImplementation();
    }

    public class DeviceInfoImplementation
    {
        internal DeviceInfoImplementation() { }

        public string AppVersion
        {
            get
            {
                var manifest = Path.Combine(AppContext.BaseDirectory, "AndroidManifest.xml");
                return File.Exists(manifest) ? (string)XDocument.Load(manifest).Root.Attribute(XName.Get("versionName", "http://schemas.android.com/apk/res/android")) : null;
            }
        }

        public string Platform => OperatingSystem.IsLinux() ? "Linux" : Environment.OSVersion.Platform.ToString();
        public string Version => Environment.OSVersion.Version.ToString();
        public string DeviceName => Environment.MachineName;
    }
}
