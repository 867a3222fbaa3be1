/*
 * Outcome of a queued task: its status, full file path and file size.
 */
using BelnoTra.Hybrid.Enums;

namespace CalnoMex.Shell.Model
{
    public class TaskQueueResult
    {
        public ProcessStatus Status { get; set; }
        public string FullFilePath { get; set; }
        public int FileSize { get; set; }
    }
}
