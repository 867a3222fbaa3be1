// Stand-in for Xamarin.Android's Android.Runtime (GeneratedEnumAttribute, JniHandleOwnership,
// ResourceIdManager) and Android.Graphics.Bitmap: markers the app's code names; they do nothing here.
using System;

namespace Android.Runtime
{
    [AttributeUsage(AttributeTargets.Parameter | AttributeTargets.ReturnValue)]
    public sealed class GeneratedEnumAttribute : Attribute { }

    public enum JniHandleOwnership { DoNotTransfer = 0 }

    public static class ResourceIdManager
    {
        public static void UpdateIdValues() { }
    }
}

namespace Android.Graphics
{
    public class Bitmap : Java.Lang.Object { }
}
