// Stand-in for Xamarin.Android's Android.Views and Android.Widget views, and the layout inflater: the
// app's Resources/layout/<name>.xml (copied beside the program) becomes these views; android:id is
// matched to the app's Resource.Id by name, android:visibility is read.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Views
{
    public enum ViewStates { Visible = 0, Invisible = 4, Gone = 8 }

    public enum FocusSearchDirection { Down = 130 }

    public enum LayerType { Software = 1, Hardware = 2 }

    public class View : Java.Lang.Object
    {
        public View(Context context) { }

        public ViewStates Visibility { get; set; }

        public bool Post(Action action) => new Handler(Looper.MainLooper).Post(action);

        /// <summary>Only a visible view takes focus.</summary>
        public bool RequestFocus(FocusSearchDirection direction) => Visibility == ViewStates.Visible;
    }

    static class LayoutInflater
    {
        static readonly XNamespace android = "http://schemas.android.com/apk/res/android";

        /// <summary>The views of the layout whose Resource.Layout constant is layoutId, by Resource.Id value.</summary>
        internal static Dictionary<int, View> Inflate(Activity activity, int layoutId)
        {
            var layouts = ResourceFields(activity, "Layout");
            var ids = ResourceFields(activity, "Id");
            // An id that is no layout throws InvalidOperationException here; Android throws
            // Resources.NotFoundException.
            var name = layouts.FirstOrDefault(f => (int)f.GetValue(null) == layoutId)?.Name
                ?? throw new InvalidOperationException($"Resource ID #0x{layoutId:x} is not a layout");
            var views = new Dictionary<int, View>();
            foreach (var element in XDocument.Load(Path.Combine(AppContext.BaseDirectory, "Resources", "layout", name + ".xml")).Descendants())
            {
                var tag = element.Name.LocalName.Split('.').Last();
                // A tag naming no view type here becomes a plain View, unlike Android, where
                // inflating an unknown class fails with an InflateException.
                var type = typeof(View).Assembly.GetTypes().FirstOrDefault(t => t.Name == tag && typeof(View).IsAssignableFrom(t)) ?? typeof(View);
                var view = (View)Activator.CreateInstance(type, activity);
                view.Visibility = (string)element.Attribute(android + "visibility") switch { "invisible" => ViewStates.Invisible, "gone" => ViewStates.Gone, _ => ViewStates.Visible };
                var id = ((string)element.Attribute(android + "id"))?.Split('/').Last();
                var field = ids.FirstOrDefault(f => f.Name == id);
                if (field != null) views[(int)field.GetValue(null)] = view;
            }
            return views;
        }

        static FieldInfo[] ResourceFields(Activity activity, string kind) =>
            activity.GetType().Assembly.GetTypes().FirstOrDefault(t => t.Name == kind && t.DeclaringType?.Name == "Resource")
                ?.GetFields(BindingFlags.Public | BindingFlags.Static).Where(f => f.FieldType == typeof(int)).ToArray() ?? new FieldInfo[0];
    }
}

namespace Android.Widget
{
    using Android.Views;

    public class FrameLayout : View { public FrameLayout(Context context) : base(context) { } }
    public class LinearLayout : View { public LinearLayout(Context context) : base(context) { } }
    public class RelativeLayout : View { public RelativeLayout(Context context) : base(context) { } }
    public class TextView : View { public TextView(Context context) : base(context) { } }
    public class ImageView : View { public ImageView(Context context) : base(context) { } }
    public class ProgressBar : View { public ProgressBar(Context context) : base(context) { } }
}
