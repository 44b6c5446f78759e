// Stand-in for Xamarin.Essentials' Preferences (Android's shared preferences): the values live in
// a JSON file, so a second start sees what the first saved. PREFERENCES_FILE points at another file.
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Xamarin.Essentials
{
    public static class Preferences
    {
        static readonly object fileLock = new object();

        static string FilePath => Environment.GetEnvironmentVariable("PREFERENCES_FILE") ??
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xamarin.essentials.preferences.json");

        public static string Get(string key, string defaultValue) => Get<string>(key, defaultValue);

        public static bool Get(string key, bool defaultValue) => Get<bool>(key, defaultValue);

        public static void Set(string key, string value) => Store(key, value);

        public static void Set(string key, bool value) => Store(key, value);

        static T Get<T>(string key, T defaultValue)
        {
            lock (fileLock)
            {
                return Load().TryGetValue(key, out var value) && value is T stored ? stored : defaultValue;
            }
        }

        static void Store(string key, object value)
        {
            lock (fileLock)
            {
                var values = Load();
                values[key] = value;
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
                File.WriteAllText(FilePath, JsonConvert.SerializeObject(values));
            }
        }

        static Dictionary<string, object> Load() => File.Exists(FilePath)
            ? JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(FilePath))
            : new Dictionary<string, object>();
    }
}
