// Stand-in for the Xam.Plugins.Settings package (Plugin.Settings), which is not served here:
// the phone's settings store, kept in memory for the life of the process.
using System;
using System.Collections.Concurrent;
using Plugin.Settings.Abstractions;

namespace Plugin.Settings.Abstractions
{
    public interface ISettings
    {
        string GetValueOrDefault(string key, string defaultValue, string fileName = null);
        DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null);
        bool AddOrUpdateValue(string key, string value, string fileName = null);
        bool AddOrUpdateValue(string key, DateTime value, string fileName = null);
    }
}

namespace Plugin.Settings
{
    public static class CrossSettings
    {
        public static ISettings Current { get; } = new MemorySettings();

        private sealed class MemorySettings : ISettings
        {
            private readonly ConcurrentDictionary<string, object> _values = new ConcurrentDictionary<string, object>();

            public string GetValueOrDefault(string key, string defaultValue, string fileName = null) =>
                _values.TryGetValue(key, out var value) ? (string)value : defaultValue;

            public DateTime GetValueOrDefault(string key, DateTime defaultValue, string fileName = null) =>
                _values.TryGetValue(key, out var value) ? (DateTime)value : defaultValue;

            /// <summary>
            /// fileName is ignored in this stub, so every file name shares one store; the plugin
            /// keeps values apart per file name.
            /// </summary>
            public bool AddOrUpdateValue(string key, string value, string fileName = null) => Store(key, value);

            public bool AddOrUpdateValue(string key, DateTime value, string fileName = null) => Store(key, value);

            private bool Store(string key, object value)
            {
                _values[key] = value;
                return true;
            }
        }
    }
}
