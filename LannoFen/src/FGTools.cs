using System;
using System.Diagnostics;

namespace LannoFen
{
    /// <summary>
    /// Windows Firewall rules that let a program through, kept with netsh. Each rule is named after
    /// the program's path.
    /// </summary>
    public class FGTools
    {
        public static bool ExceptionExists(string path)
        {
            // netsh exits with 0 only when a rule of that name exists.
            return Netsh($"advfirewall firewall show rule name=\"{path}\"", out _) == 0;
        }

        public static void AddException(string path)
        {
            // Adding a rule needs administrator rights; without them netsh fails and the rule stays
            // missing.
            Netsh($"advfirewall firewall add rule name=\"{path}\" dir=in action=allow program=\"{path}\" enable=yes", out _);
        }

        /// <summary>
        /// Runs netsh without a window and returns its exit code, its output in output.
        /// </summary>
        internal static int Netsh(string args, out string output)
        {
            using Process process = Process.Start(new ProcessStartInfo("netsh", args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = true
            });
            output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode;
        }
    }
}
