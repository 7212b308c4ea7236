using System;
using System.IO;
using System.Reflection;

namespace IxlaNia
{
    /// <summary>
    /// The folder of AccelConfig, AppConfigHelper and LogHelper: ApplicationData/&lt;entry assembly name&gt;.
    /// </summary>
    internal class DataFolder
    {
        public static string PathOf(string fileName)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                Assembly.GetEntryAssembly()?.GetName().Name ?? "IxlaNia");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, fileName);
        }
    }
}
