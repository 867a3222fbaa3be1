/*
 * File contract: storage permission checks, saving a file the user browses to, choosing a file as
 * FileData, and turning FileTypes flags into the allowed-type strings PickFile takes.
 */
using System.Threading.Tasks;
using BelnoTra.Hybrid.Enums;

namespace BelnoTra.Hybrid.Essentials
{
    public interface IFilePicker
    {
        bool IsStorageReadPermissionDenied();
        bool IsStorageWritePermissionDenied();
        Task<bool> BrowseAndSaveFile(string filePath);
        FileData PickFile(string[] allowedTypes = null);
        string[] GetAllowedFileTypes(FileTypes fileTypes);
    }
}
