// Stand-in for Plugin.CurrentActivity: keeps the activity it is given.
using Android.App;
using Android.OS;

namespace Plugin.CurrentActivity
{
    public static class CrossCurrentActivity
    {
        public static CurrentActivityImplementation Current { get; } = new CurrentActivityImplementation();
    }

    public class CurrentActivityImplementation
    {
        internal CurrentActivityImplementation() { }

        public Activity Activity { get; private set; }

        /// <summary>
        /// Just stores the activity; the plugin also registers lifecycle callbacks to track later
        /// activities.
        /// </summary>
        public void Init(Activity activity, Bundle bundle) => Activity = activity;
    }
}
