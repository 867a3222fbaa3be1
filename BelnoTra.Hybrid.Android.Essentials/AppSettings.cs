/*
 * Exposes the app's key-value settings through IAppSettings by passing every call straight to the
 * shared settings plugin instance. It adds no caching or conversion of its own. Each typed
 * AddOrUpdateValue and GetValueOrDefault overload reaches the plugin's overload for the same type.
 * The optional fileName is forwarded untouched on every call, so a read only sees writes made
 * under the same fileName. Clear, Contains and Remove act on that same store.
 */
using BelnoTra.Hybrid;
using BelnoTra.Hybrid.Essentials;
using System;
using System.Collections.Generic;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace BelnoTra.Hybrid.Android.Essentials
{
    public class AppSettings : IAppSettings
    {
        /// <summary>
        /// Read on every access rather than stored, so each call goes to whatever
        /// CrossSettings.Current is at that moment.
        /// </summary>
        private static ISettings CrossAppSettings
        {
            get { return CrossSettings.Current; }
        }

        /// <summary>
        /// Returns whatever bool the plugin reports for the write; this class adds no check of its
        /// own.
        /// </summary>
        public bool AddOrUpdateValue(string key, bool value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, double value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, Guid value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, DateTime value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, float value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, int value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, string value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, long value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        public bool AddOrUpdateValue(string key, decimal value, string fileName = null)
        {
            return CrossAppSettings.AddOrUpdateValue(key, value, fileName);
        }

        /// <summary>
        /// Passes fileName through unchanged, so it clears the same store the other methods reach
        /// with that fileName.
        /// </summary>
        public void Clear(string fileName = null)
        {
            CrossAppSettings.Clear(fileName);
        }

        public bool Contains(string key, string fileName = null)
        {
            return CrossAppSettings.Contains(key, fileName);
        }

        /// <summary>
        /// The overload is chosen by the static type of defaultValue, so GetValueOrDefault(key, 0)
        /// reaches the int overload while GetValueOrDefault(key, 0L) reaches the long one. Match
        /// the type that was used when the value was written.
        /// </summary>
        public decimal GetValueOrDefault(string key, decimal defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public Guid GetValueOrDefault(string key, Guid defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public float GetValueOrDefault(string key, float defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public int GetValueOrDefault(string key, int defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public string GetValueOrDefault(string key, string defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public long GetValueOrDefault(string key, long defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public bool GetValueOrDefault(string key, bool defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        public double GetValueOrDefault(string key, double defaultValue, string fileName = null)
        {
            return CrossAppSettings.GetValueOrDefault(key, defaultValue, fileName);
        }

        /// <summary>
        /// Returns the plugin's result unchanged.
        /// </summary>
        public bool OpenAppSettings()
        {
            return CrossAppSettings.OpenAppSettings();
        }

        /// <summary>
        /// Forwarded to the plugin under the same fileName rule as the other calls.
        /// </summary>
        public void Remove(string key, string fileName = null)
        {
            CrossAppSettings.Remove(key, fileName);
        }
    }
}
