/*
 * Turns the current user's WinINet proxy on or off by editing the Internet Settings registry key,
 * then tells WinINet through InternetSetOption to reload it. Both methods return without any
 * change if the key cannot be opened.
 */
using Microsoft.Win32;
using System;
using System.Runtime.InteropServices;

namespace IxlaNia.http
{
    public class MyTools
    {
        private const int INTERNET_OPTION_SETTINGS_CHANGED = 39;
        private const int INTERNET_OPTION_REFRESH = 37;
        [DllImport("wininet.dll")]
        private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
        
        public static void CancelSystemProxy()
        {
            using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
            if (registryKey == null)
            {
                return;
            }
            // Only the enable flag is cleared; ProxyServer and ProxyOverride stay in the registry.
            registryKey.SetValue("ProxyEnable", 0);
            // Passing false means no exception is thrown when AutoConfigURL is absent.
            registryKey.DeleteValue("AutoConfigURL", false);
            // SETTINGS_CHANGED goes first so that the following REFRESH reloads the values just
            // written.
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }

        public static void UpdateSystemProxy()
        {
            using RegistryKey registryKey = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Internet Settings", true);
            if (registryKey == null)
            {
                return;
            }
            registryKey.SetValue("ProxyEnable", 1);
            string ProxyServer = "http://127.0.0.1:20085";
            // Local names, loopback, and the private 10.*, 172.16-31.* and 192.168.* ranges bypass
            // the proxy.
            string NoProxy = "<local>;localhost;127.*;10.*;172.16.*;172.17.*;172.18.*;172.19.*;172.20.*;172.21.*;172.22.*;172.23.*;172.24.*;172.25.*;172.26.*;172.27.*;172.28.*;172.29.*;172.30.*;172.31.*;192.168.*";
            registryKey.SetValue("ProxyServer", ProxyServer);
            registryKey.SetValue("ProxyOverride", NoProxy);
            // Removing a configured PAC URL keeps it from taking precedence over the fixed proxy.
            registryKey.DeleteValue("AutoConfigURL", false);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_SETTINGS_CHANGED, IntPtr.Zero, 0);
            InternetSetOption(IntPtr.Zero, INTERNET_OPTION_REFRESH, IntPtr.Zero, 0);
        }
    }
}
