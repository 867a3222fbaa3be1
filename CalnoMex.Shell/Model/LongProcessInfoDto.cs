/*
 * Reports a long process's status, a numeric progress value and its message text.
 */
using BelnoTra.Hybrid.Enums;

namespace CalnoMex.Shell.Model
{
    public class LongProcessInfoDto
    {
        public ProcessStatus ProcessStatus { get; set; }
        public double ProgressValue { get; set; }
        public string Messages { get; set; }
    }
}
