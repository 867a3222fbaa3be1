/*
 * Progress snapshot for a download: the file path, percentage, remaining minutes, size and speed.
 */
namespace CalnoMex.Shell.Model
{
    public class DownloadingResult
    {
        public string FilePath { get; set; }
        public int FinishPercentage { get; set; }
        public int RemainingTimeInMiniutes { get; set; }
        public int DownloadedSizeInMb { get; set; }
        public int DownloadSpeedInKb { get; set; }
    }
}
