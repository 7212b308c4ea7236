using System;
using System.Diagnostics;

namespace LannoFen.FireWall
{
    public class FireWallTools
    {
        /// <summary>
        /// False when the firewall of the current profile is on and does not notify the user about
        /// blocked programs, that is when the user has to turn the notification on.
        /// </summary>
        public static bool CheckNotificationIsOpen()
        {
            FGTools.Netsh("advfirewall show currentprofile", out string output);
            bool stateOn = false;
            bool notifyOff = false;
            foreach (string line in output.Split('\n'))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 2 && words[0] == "State")
                {
                    stateOn = words[1] == "ON";
                }
                if (words.Length == 2 && words[0] == "InboundUserNotification")
                {
                    notifyOff = words[1] == "Disable";
                }
            }
            return !(stateOn && notifyOff);
        }

        public static void OpenFirewallSettings()
        {
            Process.Start("control", "firewall.cpl");
        }
    }
}
