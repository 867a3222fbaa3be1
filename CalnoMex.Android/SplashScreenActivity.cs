using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.OS;
using Android.Runtime;
using Android.Views;
using Android.Widget;
using CalnoMex.Shell;
using BelnoTra.Hybrid.Android.Essentials;
using BelnoTra.Hybrid.Essentials;
using System.Linq;
using System.Threading.Tasks;

namespace CalnoMex.Android
{
    /// <summary>
    /// NoHistory takes the splash off the back stack once the main screen opens. Back from the main
    /// screen then never returns here.
    /// </summary>
    [Activity(Label = "Valvatro Inspect"
        , MainLauncher = true
        , NoHistory = true
        , ConfigurationChanges = ConfigChanges.KeyboardHidden | ConfigChanges.Orientation | ConfigChanges.ScreenSize )]
    public class SplashScreenActivity : Activity
    {
        /// <summary>
        /// This splash's startup: resumed again (the user left and came back), it starts no second
        /// one.
        /// </summary>
        Task startupWork;

        protected override void OnCreate(Bundle? savedInstanceState)
        {
            base.OnCreate(savedInstanceState);

            // Set our view from the splash screen layout resource
            SetContentView(Resource.Layout.SplashScreenLayout);
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (startupWork != null) return;

            // Startup runs off the UI thread, so the splash layout stays on screen while the
            // working database is prepared.
            startupWork = new Task(() =>
            {
                SimulateStartup();
            });
            startupWork.Start();
        }

        void SimulateStartup()
        {
            ShellStartup.SetupWorkingDatabase();
            // Starts only after the database setup has returned.
            StartActivity(new Intent(Application.Context, typeof(AlnoRel.Android.MainActivity)));
        }

        // Prevent the back button from canceling the startup process
        public override void OnBackPressed() { }
    }
}
