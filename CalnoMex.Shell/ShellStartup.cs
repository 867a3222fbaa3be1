/*
 * Runs the shell's startup steps: exposing local services over the hybrid bridge, preparing the
 * working database, and choosing whether to open the installed web view, open a downloaded
 * installer page, or fail. State passes through statics: RegisterHybridBridge stores the server
 * that the page-opening callbacks use, and SetupWorkingDatabase fills the Constants paths that
 * ShellHelper reads. Dependencies come from the Ninject kernel.
 */
using Ninject;
using CalnoMex.Shell.ApiService;
using CalnoMex.Shell.JavascriptService;
using CalnoMex.Shell.Model;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Bridge;
using BelnoTra.Hybrid.Enums;
using BelnoTra.Hybrid.Essentials;
using BelnoTra.Hybrid.HybridBridge;
using System;
using System.IO;
using System.Net.Http;

namespace CalnoMex.Shell
{
    public static class ShellStartup
    {
        /// <summary>
        /// Adds one instance of each bridge service and stores the server in ShellHelper for later
        /// page opening.
        /// </summary>
        public static void RegisterHybridBridge(HybridBridgeLocalServer hybridBridgeServer)
        {
            ShellHelper.CurrentHybridBridgeServer = hybridBridgeServer;
            ShellHelper.CurrentHybridBridgeServer.Add(new ClassBridge<LocalDatabaseService>().AddInstance(new LocalDatabaseService()));
            ShellHelper.CurrentHybridBridgeServer.Add(new ClassBridge<LocalDeviceService>().AddInstance(new LocalDeviceService()));
            ShellHelper.CurrentHybridBridgeServer.Add(new ClassBridge<SyncDataService>().AddInstance(new SyncDataService()));
            ShellHelper.CurrentHybridBridgeServer.Add(new ClassBridge<RefreshCredentialService>().AddInstance(new RefreshCredentialService()));
        }

        /// <summary>
        /// Without checkUpgradeViewEngine, no server check happens. Any level other than
        /// UpgradeViewEngine, including UpgradeShell, goes to the final branch, which needs the
        /// installed view engine file and throws otherwise.
        /// </summary>
        public static void UpgradeAndRunViewEngine(bool checkUpgradeViewEngine)
        {
            Version newViewVersion = null;
            var upgradeLevel = UpgradeLevel.None;
            if (checkUpgradeViewEngine)
            {
                upgradeLevel = CheckUpgradeLevel(out newViewVersion);
            }

            HybridBridgeLocalServer.BASE_FILE_PATH = ImplementationKernel.Kernel.Get<IFileSystem>().GetViewEngineFolder(EnvironmentVariables.EnvironmentName);

            if (upgradeLevel == UpgradeLevel.UpgradeViewEngine)
            {
                var isInstallerViewOnly = !File.Exists(ImplementationKernel.Kernel.Get<IFileSystem>().GetViewEnginePath(EnvironmentVariables.EnvironmentName));
                if (!isInstallerViewOnly)
                {
                    Version previousShellVersion = new Version();
                    // A failed parse leaves the version null, and the CompareTo below would
                    // then throw. Parsing that succeeds keeps the stored values.
                    Version.TryParse(ShellHelper.GetPreviousShellVersion(), out previousShellVersion);
                    var currentShellInfo = ImplementationKernel.Kernel.Get<IHybridApp>().GetShellInfo();
                    Version currentShellVersion = new Version();
                    Version.TryParse(currentShellInfo.ShellVersion, out currentShellVersion);
                    if (previousShellVersion.CompareTo(currentShellVersion) < 0)
                    {
                        isInstallerViewOnly = true;
                    }
                }
                if (isInstallerViewOnly)
                {
                    using HttpClient client = new HttpClient();
                    // Blocks here. GetStringAsync throws HttpRequestException on a non-success
                    // status, before anything is written.
                    var instalerViewHtml = client.GetStringAsync(new Uri(ShellHelper.GetServiceUrl() + "/installer.html")).GetAwaiter().GetResult();
                    File.WriteAllText(Path.Combine(ImplementationKernel.Kernel.Get<IFileSystem>().GetViewEngineFolder(EnvironmentVariables.EnvironmentName), "installer.html"), instalerViewHtml);
                    ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
                    {
                        ShellHelper.CurrentHybridBridgeServer.OpenUrl($"{ShellHelper.CurrentHybridBridgeServer.Protocol}/installer.html");
                    });
                }
                else
                {
                    ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
                    {
                        ShellHelper.CurrentHybridBridgeServer.OpenUrl($"{ShellHelper.CurrentHybridBridgeServer.Protocol}/index.html");
                    });
                }
            }
            else
            {
                if (!File.Exists(ImplementationKernel.Kernel.Get<IFileSystem>().GetViewEnginePath(EnvironmentVariables.EnvironmentName)))
                {
                    throw new Exception("Cannot locate view engine!");
                }
                ImplementationKernel.Kernel.Get<IMainThread>().BeginInvokeOnMainThread(() =>
                {
                    ShellHelper.CurrentHybridBridgeServer.OpenUrl($"{ShellHelper.CurrentHybridBridgeServer.Protocol}/index.html");
                });
            }
        }

        public static void SetupWorkingDatabase()
        {
            try
            {
                var defaultDataFolder = ImplementationKernel.Kernel.Get<IFileSystem>().GetApplicationDataFolder(EnvironmentVariables.EnvironmentName);
                // Strips the default folder prefix and leading separators so that Path.Combine
                // keeps the base: default "/app/prod" with setting "/app/prod/data" gives "data",
                // then "/app/prod/data". An empty setting makes LOCAL_DATA_PATH the default folder
                // itself.
                var localDataPath = ImplementationKernel.Kernel.Get<IAppSettings>().GetValueOrDefault($"{EnvironmentVariables.EnvironmentName}.LocalDataPath", "", EnvironmentVariables.EnvironmentName)
                    .Replace(defaultDataFolder, "")
                    .TrimStart(new[] { '/' })
                    .TrimStart(new[] { '\\' });

                Constants.LOCAL_DATA_PATH = Path.Combine(defaultDataFolder, localDataPath);
                Constants.TEMP_LOCAL_DATA_PATH = Path.Combine(defaultDataFolder, "Temp");
                Constants.WORKING_LOCAL_DATA_PATH = defaultDataFolder;
                Constants.LOCAL_DATABASE_NAME = "valvatro_inspect.db";

                // The working copy and the temp folder are reset on every start.
                if (File.Exists(Path.Combine(Constants.WORKING_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME)))
                {
                    File.Delete(Path.Combine(Constants.WORKING_LOCAL_DATA_PATH, Constants.LOCAL_DATABASE_NAME));
                }

                if (Directory.Exists(Constants.TEMP_LOCAL_DATA_PATH))
                {
                    ShellHelper.DeleteFolder(Constants.TEMP_LOCAL_DATA_PATH);
                }

                if (!Directory.Exists(Constants.TEMP_LOCAL_DATA_PATH))
                {
                    Directory.CreateDirectory(Constants.TEMP_LOCAL_DATA_PATH);
                }

                if (!Directory.Exists(Constants.WORKING_LOCAL_DATA_PATH))
                {
                    Directory.CreateDirectory(Constants.WORKING_LOCAL_DATA_PATH);
                }

                if (!string.IsNullOrEmpty(Constants.LOCAL_DATA_PATH))
                {
                    if (!Directory.Exists(Constants.LOCAL_DATA_PATH))
                    {
                        Directory.CreateDirectory(Constants.LOCAL_DATA_PATH);
                    }

                    // Overwrites the working copy from the persistent one. With an empty
                    // LocalDataPath both paths name the file deleted above, so nothing is copied.
                    if (File.Exists(ShellHelper.LOCAL_DB_FILE_PATH))
                    {
                        File.Copy(ShellHelper.LOCAL_DB_FILE_PATH, ShellHelper.WORKING_DB_FILE_PATH, true);
                    }
                } 
            }
            catch (Exception ex)
            {
                // Errors are shown and swallowed, so the remaining setup steps are skipped without
                // rethrowing.
                ImplementationKernel.Kernel.Get<IHybridApp>().ShowMessageBox("Error", ex.Message);
            }

        }

        /// <summary>
        /// Returns None when the service is unreachable or the local view is current and present.
        /// Otherwise it returns UpgradeViewEngine, or UpgradeShell when the running shell is below
        /// the server's minimum. newViewVersion starts as the stored version and takes the server's
        /// value when that is non-empty.
        /// </summary>
        public static UpgradeLevel CheckUpgradeLevel(out Version newViewVersion)
        {

            var localViewFolder = ImplementationKernel.Kernel.Get<IFileSystem>().GetViewEngineFolder(EnvironmentVariables.EnvironmentName);
            // A stored value that isn't a valid version makes the constructor throw.
            var currentViewVersion = new Version(ShellHelper.GetViewVersion());
            newViewVersion = new Version(ShellHelper.GetViewVersion());
            var matchShellVersion = true;

            if (ShellHelper.IsServiceReachable(ShellHelper.GetServiceUrl()))
            {
                var viewVersion = SettingsApiService.GetViewVersion();
                if (viewVersion.ViewVersion != null && !string.IsNullOrEmpty(viewVersion.ViewVersion))
                {
                    Version.TryParse(viewVersion.ViewVersion, out newViewVersion);
                }

                var currentShellVersion = ImplementationKernel.Kernel.Get<IHybridApp>().GetShellInfo().ShellVersion;
                if (currentShellVersion != null && !string.IsNullOrEmpty(currentShellVersion) && viewVersion.MinimumShellVersion != null && !string.IsNullOrEmpty(viewVersion.MinimumShellVersion))
                {
                    Version ShellVersion = new Version();
                    Version.TryParse(currentShellVersion, out ShellVersion);
                    Version MinimumShellVersion = new Version();
                    Version.TryParse(viewVersion.MinimumShellVersion, out MinimumShellVersion);

                    if (ShellVersion.ToString() != "0.0.0.0" && ShellVersion.CompareTo(MinimumShellVersion) < 0)
                    {
                        matchShellVersion = false;
                    }
                }

                if (((currentViewVersion.Major == 0 && currentViewVersion.Minor == 0 && currentViewVersion.Build == 0 && currentViewVersion.Revision == 0) || (currentViewVersion.CompareTo(newViewVersion) < 0) || (!File.Exists(Path.Combine(localViewFolder, "index.html")))))
                {
                    if (matchShellVersion)
                    {
                        return UpgradeLevel.UpgradeViewEngine;
                    }
                    else
                    {
                        return UpgradeLevel.UpgradeShell;
                    }
                }
            }
            return UpgradeLevel.None;
        }
    }
}
