using System;
using Microsoft.Win32;

namespace IxlaNia.http
{
    public class DeviceInfo
    {
        /// <summary>
        /// The machine's id, Windows' MachineGuid from the 64-bit registry view. Where it cannot be
        /// read the answer carries the "&amp;EXIT" marker that the splash checks.
        /// </summary>
        public static string GetComputerUUID()
        {
            try
            {
                using var baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = baseKey.OpenSubKey("SOFTWARE\\Microsoft\\Cryptography");
                var guid = key?.GetValue("MachineGuid") as string;
                if (!string.IsNullOrEmpty(guid))
                {
                    return guid;
                }
            }
            catch (Exception)
            {
            }
            return Environment.MachineName + "&EXIT";
        }
    }
}
