/*
 * Validation settings for a file: a maximum size and an images-only flag.
 */
namespace CalnoMex.Shell.Model
{
    public class FileValidation
    {
        public int MaxFileSize { get; set; }
        public bool OnlyImage { get; set; }
    }

    
}
