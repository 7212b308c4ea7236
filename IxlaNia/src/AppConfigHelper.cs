/*
 * Keeps string settings as a single JSON object. Every read and every write reloads the whole
 * file, and each write replaces it. One lock keeps calls within this process from interleaving.
 */
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace IxlaNia
{
    /// <summary>
    /// String settings kept as one JSON file in the data folder.
    /// </summary>
    public class AppConfigHelper
    {
        private const string SETTINGS_FILE = "settings.json";
        private static readonly object fileLock = new object();

        public static string GetVal(string key, string defaultValue)
        {
            lock (fileLock)
            {
                // A key stored with a null value also gives the default. For example,
                // GetVal("isGlobal", "0") returns "0" whether the key is absent or set to null.
                return Load().TryGetValue(key, out string value) && value != null ? value : defaultValue;
            }
        }

        public static void SetVal(string key, string value)
        {
            lock (fileLock)
            {
                var settings = Load();
                // Only this key is added or overwritten, and every other loaded key is written
                // back unchanged.
                settings[key] = value;
                File.WriteAllText(DataFolder.PathOf(SETTINGS_FILE), JsonConvert.SerializeObject(settings));
            }
        }

        private static Dictionary<string, string> Load()
        {
            var path = DataFolder.PathOf(SETTINGS_FILE);
            if (!File.Exists(path))
            {
                return new Dictionary<string, string>();
            }
            // A file holding JSON null gives an empty dictionary, while malformed JSON throws out
            // of GetVal or SetVal.
            return JsonConvert.DeserializeObject<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }
    }
}
