/*
 * Runs warder.dll from the test output folder as a separate dotnet process and checks two cases.
 * Given a process id, warder waits while that process lives and then ends a process named vl_eth.
 * Given no argument, it prints a message. In the test, vl_eth is a copy of /bin/sleep, so a long
 * sleep runs under that name.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Tests
{
    public class WarderTests
    {
        private static Process Start(string fileName, params string[] args)
        {
            var info = new ProcessStartInfo(fileName) { RedirectStandardOutput = true };
            foreach (var arg in args)
            {
                info.ArgumentList.Add(arg);
            }
            return Process.Start(info);
        }

        private static Process StartWarder(params string[] args)
        {
            var warderDll = Path.Combine(AppContext.BaseDirectory, "warder.dll");
            // The dll path goes first, so StartWarder("1234") runs "dotnet warder.dll 1234".
            var all = new string[args.Length + 1];
            all[0] = warderDll;
            args.CopyTo(all, 1);
            return Start("dotnet", all);
        }

        [Fact]
        public void WarderEndsVlEthOnceTheWatchedProcessEnds()
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var vlEth = Path.Combine(folder, "vl_eth");
            File.Copy("/bin/sleep", vlEth);
            // A 60-second sleep outlasts the whole test, so exiting within the later 5 seconds can
            // only come from warder.
            using var driver = Start(vlEth, "60");
            using var app = Start("sleep", "2");

            using var warder = StartWarder(app.Id.ToString());
            // After one second the app's two-second sleep is still running, so warder must not
            // have exited yet.
            Assert.False(warder.WaitForExit(1000), "warder must wait while the app runs");
            Assert.False(driver.HasExited);

            // The app ends at about two seconds, so fifteen seconds leaves room for however long
            // warder takes to notice.
            Assert.True(warder.WaitForExit(15000));
            Assert.True(app.HasExited);
            Assert.True(driver.WaitForExit(5000), "vl_eth must be ended by warder");
        }

        [Fact]
        public void WarderWithoutArgumentSaysSo()
        {
            using var warder = StartWarder();
            // The output is read to its end before waiting, so a full pipe cannot keep warder from
            // exiting.
            var output = warder.StandardOutput.ReadToEnd();
            warder.WaitForExit();
            Assert.Equal("Necessary parameters are missing.", output.Trim());
        }
    }
}
