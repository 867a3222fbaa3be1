/*
 * Builds the Ninject kernel from LocalNinjectModule with extension loading turned off; the
 * ImplementationKernel.Kernel.Get calls in the activity resolve their services against it.
 */
using System;
using Android;
using Android.App;
using Android.Runtime;
using Ninject;
using Ninject.Modules;
using CalnoMex.Android.Ultilities;
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Android;

namespace CalnoMex.Android
{
    [global::Android.App.Application(Debuggable = false)]
    public class App : BaseApp
    {
        public App(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
        }
        public override void OnCreate()
        {
            base.OnCreate();

            // Kernel Setup
            ImplementationKernel.Kernel = new StandardKernel(new NinjectSettings { LoadExtensions = false }, new LocalNinjectModule());
        }
    }
}
