// Stand-in for Xamarin.Android's Java.Lang.Object, Java.Util.Locale and Java.Interop.ExportAttribute:
// the base of the Java-side classes, and the default locale taken from this machine's culture.
using System;
using System.Globalization;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing) { }
    }
}

namespace Java.Util
{
    public sealed class Locale
    {
        Locale(string language) { Language = language; }

        /// <summary>The invariant culture (LANG=C) is taken as Java takes the C locale: English.</summary>
        public static Locale Default => new Locale(CultureInfo.CurrentCulture.Equals(CultureInfo.InvariantCulture) ? "en" : CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

        public string Language { get; }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute { }
}
