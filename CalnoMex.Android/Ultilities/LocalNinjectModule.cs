/*
 * Registers the Android implementations of the hybrid platform services with Ninject, each as a
 * singleton, so every resolution of one of these interfaces within a kernel returns the same
 * instance.
 */
using Ninject.Modules;
using BelnoTra.Hybrid.Android.Essentials;
using BelnoTra.Hybrid.Essentials;

namespace CalnoMex.Android.Ultilities
{
    public class LocalNinjectModule : NinjectModule
    {
        /// <summary>
        /// Ninject calls this when the module is loaded into a kernel.
        /// </summary>
        public override void Load()
        {
            Bind<IFileSystem>().To<FileSystem>().InSingletonScope();

            Bind<IMainThread>().To<MainThread>().InSingletonScope();

            Bind<IFilePicker>().To<FilePicker>().InSingletonScope();

            Bind<ICamera>().To<Camera>().InSingletonScope();

            Bind<ILocalDatabase>().To<LocalDatabase>().InSingletonScope();

            Bind<IAppSettings>().To<AppSettings>().InSingletonScope();

            Bind<ICrossNetwork>().To<CrossNetwork>().InSingletonScope();

            Bind<IHybridApp>().To<HybridApp>().InSingletonScope();

            Bind<INFC>().To<NFC>().InSingletonScope();
        }
    }
}
