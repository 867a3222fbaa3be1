/*
 * Folders for app data and the view engine, one per environment name, and writing a byte array to
 * a path.
 */
namespace BelnoTra.Hybrid.Essentials
{
    public interface IFileSystem
    {
        string GetApplicationDataFolder(string environmentName);
        string GetViewEngineFolder(string environmentName);
        string GetViewEnginePath(string environmentName);
        void SaveFile(string filePath, byte[] fileContent);
    }
}
