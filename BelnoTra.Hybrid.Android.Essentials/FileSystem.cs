/*
 * Builds the app's storage paths under the local application data folder, with one subfolder per
 * environment name and a ViewEngine folder inside it that holds index.html. The folder getters
 * create their directory when it is missing. GetViewEnginePath only returns the file path and does
 * not check that it exists.
 */
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using System.IO;


namespace BelnoTra.Hybrid.Android.Essentials
{
    public class FileSystem : IFileSystem
    {
        public string GetApplicationDataFolder(string environmentName)
        {
            string path = System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), environmentName);
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetViewEngineFolder(string environmentName)
        {
            string path = System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), environmentName, "ViewEngine");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }
            return path;
        }

        public string GetViewEnginePath(string environmentName)
        {
            // For example, environment Test gives <local data>/Test/ViewEngine/index.html.
            string path = System.IO.Path.Combine(System.IO.Path.Combine(global::System.Environment.GetFolderPath(global::System.Environment.SpecialFolder.LocalApplicationData), environmentName, "ViewEngine"), "index.html");
            return path;
        }

        /// <summary>
        /// Creates any missing parent folders first, then writes fileContent, replacing any
        /// existing file at filePath.
        /// </summary>
        public void SaveFile(string filePath, byte[] fileContent)
        {
            string directoryPath = System.IO.Path.GetDirectoryName(filePath);
            if (!Directory.Exists(directoryPath))
            {
                Directory.CreateDirectory(directoryPath);
            }
            System.IO.File.WriteAllBytes(filePath, fileContent);
        }
    }
}
