using System;
using Android.App;
using Android.Runtime;

namespace BelnoTra.Hybrid.Android
{
    /// <summary>
    /// The app's Application object. Android makes one per process, and GetInstance gives it; the
    /// current activity is the one the app last registered.
    /// </summary>
    public class BaseApp : Application
    {
        private static BaseApp _instance;
        private BaseActivity _currentActivity;

        public BaseApp(IntPtr javaReference, JniHandleOwnership transfer) : base(javaReference, transfer)
        {
            _instance = this;
        }

        public static BaseApp GetInstance()
        {
            return _instance;
        }

        public void SetCurrentActivity(BaseActivity activity)
        {
            _currentActivity = activity;
        }

        public BaseActivity GetCurrentActivity()
        {
            return _currentActivity;
        }
    }
}
