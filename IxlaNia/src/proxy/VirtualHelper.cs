using System;
using System.Diagnostics;
using System.IO;

namespace IxlaNia.proxy
{
    public class VirtualHelper
    {
        private static Process vlEth;

        /// <summary>
        /// Starts vl_eth on the socks port, then warder with this process's id so that vl_eth is
        /// ended if the app dies.
        /// </summary>
        public static void Start(int port, string extra)
        {
            vlEth = Run("vl_eth", port + (extra == null ? "" : " " + extra));
            Run("warder", Environment.ProcessId.ToString());
        }

        public static void Stop()
        {
            if (vlEth != null && !vlEth.HasExited)
            {
                vlEth.Kill();
                vlEth.WaitForExit();
            }
            vlEth = null;
        }

        private static Process Run(string name, string args)
        {
            string exe = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? name + ".exe" : name);
            return Process.Start(new ProcessStartInfo(exe, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = AppContext.BaseDirectory
            });
        }
    }
}
