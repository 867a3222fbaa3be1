// Stand-in for Xam.Plugins.Settings (Plugin.Settings): typed values kept per file name (null = the
// default one) in <LocalApplicationData>/shared_prefs/<name>.json, read and written at each call, so they
// outlive the process; the data folder is looked up at each call too (XDG_DATA_HOME moves it).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;
using Android.Host;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        bool AddOrUpdateValue(string key, bool value, string fileName = null);
        bool AddOrUpdateValue(string key, double value, string fileName = null);
        bool AddOrUpdateValue(string key, Guid value, string fileName = null);
        bool AddOrUpdateValue(string key, DateTime value, string fileName = null);
        bool AddOrUpdateValue(string key, float value, string fileName = null);
        bool AddOrUpdateValue(string key, int value, string fileName = null);
        bool AddOrUpdateValue(string key, string value, string fileName = null);
        bool AddOrUpdateValue(string key, long value, string fileName = null);
        bool AddOrUpdateValue(string key, decimal value, string fileName = null);
        bool GetValueOrDefault(string key, bool defaultValue, string fileName = null);
        double GetValueOrDefault(string key, double defaultValue, string fileName = null);
        Guid GetValueOrDefault(string key, Guid defaultValue, string fileName = null);
        DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null);
        float GetValueOrDefault(string key, float defaultValue, string fileName = null);
        int GetValueOrDefault(string key, int defaultValue, string fileName = null);
        string GetValueOrDefault(string key, string defaultValue, string fileName = null);
        long GetValueOrDefault(string key, long defaultValue, string fileName = null);
        decimal GetValueOrDefault(string key, decimal defaultValue, string fileName = null);
        void Remove(string key, string fileName = null);
        void Clear(string fileName = null);
        bool Contains(string key, string fileName = null);
        bool OpenAppSettings();
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new SettingsImplementation();
    }

    sealed class SettingsImplementation : ISettings
    {
        static readonly object gate = new object();

        public bool AddOrUpdateValue(string key, bool value, string fileName = null) => Set(key, value, fileName);
        public bool AddOrUpdateValue(string key, double value, string fileName = null) => Set(key, value, fileName);
        public bool AddOrUpdateValue(string key, Guid value, string fileName = null) => Set(key, value, fileName);
        public bool AddOrUpdateValue(string key, DateTime value, string fileName = null) => Set(key, value.ToString("o", CultureInfo.InvariantCulture), fileName);
        public bool AddOrUpdateValue(string key, float value, string fileName = null) => Set(key, value, fileName);
        public bool AddOrUpdateValue(string key, int value, string fileName = null) => Set(key, value, fileName);
        public bool AddOrUpdateValue(string key, string value, string fileName = null) => Set(key, value, fileName);
        public bool AddOrUpdateValue(string key, long value, string fileName = null) => Set(key, value, fileName);
        public bool AddOrUpdateValue(string key, decimal value, string fileName = null) => Set(key, value, fileName);

        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null) => Get(key, defaultValue, fileName, bool.Parse);
        public double GetValueOrDefault(string key, double defaultValue, string fileName = null) => Get(key, defaultValue, fileName, s => double.Parse(s, CultureInfo.InvariantCulture));
        public Guid GetValueOrDefault(string key, Guid defaultValue, string fileName = null) => Get(key, defaultValue, fileName, Guid.Parse);
        public DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null) => Get(key, defaultValue, fileName, s => DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind));
        public float GetValueOrDefault(string key, float defaultValue, string fileName = null) => Get(key, defaultValue, fileName, s => float.Parse(s, CultureInfo.InvariantCulture));
        public int GetValueOrDefault(string key, int defaultValue, string fileName = null) => Get(key, defaultValue, fileName, s => int.Parse(s, CultureInfo.InvariantCulture));
        public string GetValueOrDefault(string key, string defaultValue, string fileName = null) => Get(key, defaultValue, fileName, s => s);
        public long GetValueOrDefault(string key, long defaultValue, string fileName = null) => Get(key, defaultValue, fileName, s => long.Parse(s, CultureInfo.InvariantCulture));
        public decimal GetValueOrDefault(string key, decimal defaultValue, string fileName = null) => Get(key, defaultValue, fileName, s => decimal.Parse(s, CultureInfo.InvariantCulture));

        public void Remove(string key, string fileName = null) => Update(fileName, values => values.Remove(key));
        public void Clear(string fileName = null) => Update(fileName, values => values.Clear());
        public bool Contains(string key, string fileName = null) => Load(fileName).ContainsKey(key);

        /// <summary>
        /// Only logs and reports success; on Android the plugin starts an intent that opens the
        /// app's details page in the system settings.
        /// </summary>
        public bool OpenAppSettings()
        {
            AndroidHost.Log("[Device] open app settings");
            return true;
        }

        static bool Set(string key, IConvertible value, string fileName)
        {
            Update(fileName, values => values[key] = value?.ToString(CultureInfo.InvariantCulture));
            return true;
        }

        static bool Set(string key, Guid value, string fileName) => Set(key, value.ToString(), fileName);

        static T Get<T>(string key, T defaultValue, string fileName, Func<string, T> parse) =>
            Load(fileName).TryGetValue(key, out var text) ? (text == null ? default : parse(text)) : defaultValue;

        static string PathOf(string fileName) => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "shared_prefs", (fileName ?? "default") + ".json");

        static Dictionary<string, string> Load(string fileName)
        {
            lock (gate)
            {
                var path = PathOf(fileName);
                return File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
            }
        }

        static void Update(string fileName, Action<Dictionary<string, string>> change)
        {
            lock (gate)
            {
                var values = Load(fileName);
                change(values);
                var path = PathOf(fileName);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllText(path, JsonSerializer.Serialize(values));
            }
        }
    }
}
