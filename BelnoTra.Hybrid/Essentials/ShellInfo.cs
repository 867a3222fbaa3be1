/*
 * Data holder describing the host shell and device: platform, shell and OS versions, serial,
 * locale, device type, and local, working and temporary data paths.
 */
using BelnoTra.Hybrid.Enums;

namespace BelnoTra.Hybrid.Essentials
{
    public class ShellInfo
    {
        public ValvatroOperatingSystem DevelopmentPlatForm { get; set; }

        public string ShellVersion { get; set; }

        public string OSVersion { get; set; }

        public string DeviceSerial { get; set; }

        public string DeviceLocale { get; set; }

        public DeviceType DeviceType { get; set; }

        public string LocalDataPath { get; set; }

        public string WorkingDataPath { get; set; }

        public string TempDataPath { get; set; }
    }
}
