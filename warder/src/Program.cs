/*
 * Waits for the process whose id is the first argument to end, then undoes settings: it stops
 * every process named vl_eth or vl_eth.exe, asking each to close before killing it, and then calls
 * MyTools.CancelSystemProxy. Main polls every 500 ms, and the two cleanup steps run once, in that
 * order, after the watched process is gone.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Threading;
using IxlaNia.http;

namespace warder
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("Necessary parameters are missing.");
                return;
            }

            // A non-numeric or zero id ends the program silently, with no cleanup.
            if (!int.TryParse(args[0], out int pid))
                return;
            if (pid == 0)
                return;

            while (true)
            {
                Process ps;
                try
                {
                    // GetProcessById throws ArgumentException when no process has this id, which
                    // is treated the same as an exited process.
                    ps = Process.GetProcessById(pid);
                }
                catch (ArgumentException)
                {
                    ps = null;
                }
                if (ps != null && !ps.HasExited)
                {
                    // Each poll gets a new Process object, so this one is disposed before
                    // sleeping.
                    ps.Dispose();
                    Thread.Sleep(500);
                    continue;
                }
                clear_net_setting();
                clear_sys_setting();
                break;
            }
        }

        static void clear_net_setting()
        {
            try
            {
                var ps1 = Process.GetProcessesByName("vl_eth");
                var ps2 = Process.GetProcessesByName("vl_eth.exe");
                Console.WriteLine(ps1.Length);
                Console.WriteLine(ps2.Length);

                foreach (var p in ps1)
                {
                    if (!p.HasExited)
                    {
                        // Asks politely first; if the process is still running after one second,
                        // it is killed and given up to another second.
                        p.CloseMainWindow();
                        p.WaitForExit(1000);

                        if (!p.HasExited)
                        {
                            p.Kill();
                            p.WaitForExit(1000);
                        }
                    }

                    p.Dispose();
                }

                //vl_eth.exe
                foreach (var p in ps2)
                {
                    if (!p.HasExited)
                    {
                        p.CloseMainWindow();
                        p.WaitForExit(1000);

                        if (!p.HasExited)
                        {
                            p.Kill();
                            p.WaitForExit(1000);
                        }
                    }

                    p.Dispose();
                }

            }
            catch (Exception ex)
            {
                // An exception skips the remaining processes but is only printed, so
                // clear_sys_setting still runs afterwards.
                Console.WriteLine(ex.StackTrace);
            }
        }

        static void clear_sys_setting()
        {
            try
            {
                MyTools.CancelSystemProxy();
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.StackTrace);
            }
        }
    }
}
