using System.IO;

namespace BelnoTra.Hybrid.Essentials
{
    /// <summary>
    /// A file the user picked; the caller owns DataStream.
    /// </summary>
    public class FileData
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public Stream DataStream { get; set; }
    }
}
