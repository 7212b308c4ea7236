using System;
using System.Diagnostics;
using System.IO;

namespace IxlaNia.proxy
{
    public class V2rayHelper
    {
        private static Process core;

        /// <summary>
        /// Writes the config beside the app and starts the core on it: the v2ray beside the app
        /// when there is one, otherwise v2ray from PATH.
        /// </summary>
        public static void Start(string json)
        {
            string config = Path.Combine(AppContext.BaseDirectory, "config.json");
            File.WriteAllText(config, json);
            string exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "v2ray.exe" : "v2ray");
            ProcessStartInfo psi = new ProcessStartInfo(File.Exists(exe) ? exe : "v2ray")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            };
            psi.ArgumentList.Add("-config");
            psi.ArgumentList.Add(config);
            core = Process.Start(psi);
        }

        public static void Stop()
        {
            if (core != null && !core.HasExited)
            {
                core.Kill();
                core.WaitForExit();
            }
            core = null;
        }
    }
}
