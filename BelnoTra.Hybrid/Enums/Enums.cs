/*
 * Enumerations used by the shell and the page: language, platform, device type, upgrade level,
 * process status and file type flags.
 */
using System;

namespace BelnoTra.Hybrid.Enums
{
    public enum enumLanguage
    {
        LANGUAGE_NORWEGIAN,
        LANGUAGE_ENGLISH,
        LANGUAGE_SWEDISH
    }

    public enum ValvatroOperatingSystem
    {
        Android
    }

    public enum DeviceType
    {
        Desktop
    }

    /// <summary>
    /// The page receives the number.
    /// </summary>
    public enum UpgradeLevel
    {
        /// <summary>
        /// None is 0, so UpgradeViewEngine is 1 and UpgradeShell is 2.
        /// </summary>
        None = 0,
        UpgradeViewEngine,
        UpgradeShell
    }

    public enum ProcessStatus
    {
        Processing,
        Error,
        Finished,
        ReadyForFiling,
        Filing
    }

    /// <summary>
    /// Values combine bit by bit; Any is 0, that is no flag, Image is another name for Images, and
    /// ImageAndPdf is 3.
    /// </summary>
    [Flags]
    public enum FileTypes
    {
        Any = 0,
        Images = 1,
        PDF = 2,
        ZIP = 4,
        Image = Images,
        ImageAndPdf = Images | PDF
    }
}
