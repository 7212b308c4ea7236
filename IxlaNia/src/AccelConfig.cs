/*
 * Reads and writes two text files in the per-user data folder, one for the server config and one
 * for the logged-in user. Callers pass and receive text that is already encrypted, and nothing
 * here encrypts or decrypts it.
 */
using System.IO;

namespace IxlaNia
{
    /// <summary>
    /// Saved encrypted text: the server's address list and links, and the logged-in user.
    /// </summary>
    public class AccelConfig
    {
        private const string CONFIG_FILE = "config.dat";
        private const string USER_FILE = "user.dat";

        public static string ReadConfig()
        {
            return ReadFile(CONFIG_FILE);
        }

        public static void SaveConfig(string config)
        {
            File.WriteAllText(DataFolder.PathOf(CONFIG_FILE), config);
        }

        public static string ReadUserConfig()
        {
            return ReadFile(USER_FILE);
        }

        public static void SaveUserConfig(string user)
        {
            File.WriteAllText(DataFolder.PathOf(USER_FILE), user);
        }

        public static void ClearUserConfig()
        {
            // File.Delete does nothing when the file is already gone, so clearing twice causes no
            // error.
            File.Delete(DataFolder.PathOf(USER_FILE));
        }

        private static string ReadFile(string name)
        {
            var path = DataFolder.PathOf(name);
            // A missing file reads as an empty string instead of throwing.
            return File.Exists(path) ? File.ReadAllText(path) : "";
        }
    }
}
