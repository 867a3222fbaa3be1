/*
 * Tracks upload progress in bytes and derives the megabyte and percentage figures from those byte
 * counts each time they are read. NumberOfUploadedFiles and the per-file list are kept separately
 * and are not tied to the byte counts.
 */
using System;
using System.Collections.Generic;

namespace CalnoMex.Shell.Model
{
    public class UploadingResult
    {
        public int NumberOfUploadedFiles { get; set; }
        /// <summary>
        /// The list can be replaced only inside the class, and the constructor starts it empty, so
        /// callers add to it rather than assign a new one.
        /// </summary>
        public List<UploadingFileInfo> Files { get; private set; }
        public long TotalSize { get; set; }
        public long UploadedSize { get; set; }
        public int TotalSizeInMb
        {
            get
            {
                // Math.Round rounds halves to even. For example, 1,572,864 bytes is 1.5 MB and
                // gives 2, while 2,621,440 bytes is 2.5 MB and also gives 2.
                return (int)Math.Round((TotalSize / Math.Pow(1024, 2)));
            }
        }
        public int UploadedSizeInMb
        {
            get
            {
                return (int)Math.Round((UploadedSize / Math.Pow(1024, 2)));
            }
        }
        public int FinishPercentage
        {
            get
            {
                if (TotalSize > 0)
                {
                    // The result rounds down, so 999 of 1000 bytes reports 99. A TotalSize of zero
                    // returns 0 instead of dividing.
                    return (int)Math.Floor((UploadedSize * 100.00) / TotalSize);
                }

                return 0;
            }
        }
        public int RemainingTimeInMiniutes { get; set; }
        public int UploadSpeedInKb { get; set; }

        public UploadingResult()
        {
            NumberOfUploadedFiles = 0;
            Files = new List<UploadingFileInfo>();
        }
    }

    public class UploadingFileInfo
    {
        public string Path { get; set; }
        public string UploadFolderPath { get; set; }
        public string UploadFileName { get; set; }
        public long Size { get; set; }
    }
}
