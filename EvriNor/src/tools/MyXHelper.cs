using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using IxlaNia.http;
using static System.Environment;

namespace EvriNor.tools
{
    public class MyXHelper
    {
        /// <summary>
        /// System.Text.Json serializes these properties under their declared lowercase names, and
        /// port is written as a JSON number.
        /// </summary>
        public class VMess
        {
            //地址
            public  String add { get; set; }

            //端口
            public  int port { get; set; }

            // UUID
            public  String id { get; set; }

            public  String net { get; set; }

            public  String type { get; set; }
            public  String path { get; set; }
            public  String tls { get; set; }
            public  String aid { get; set; }

        }

        const String base_vmess = "{\"remark\":\"Project X\",\"log\":{\"loglevel\":\"none\"},\"inbounds\":[{\"protocol\":\"http\",\"port\":20085,\"tag\":\"http\",\"listen\":\"127.0.0.1\"},{\"settings\":{\"udp\":true,\"auth\":\"noauth\"},\"protocol\":\"socks\",\"port\":20086,\"sniffing\":{\"enabled\":true,\"destOverride\":[\"http\",\"tls\"]},\"tag\":\"socks\",\"listen\":\"127.0.0.1\"}],\"outbounds\":[{\"protocol\":\"vmess\",\"tag\":\"proxy\",\"settings\":{\"vnext\":[{\"address\":\"____server____\",\"port\":____port____,\"users\":[{\"id\":\"____uuid____\",\"alterId\":0}]}]},\"streamSettings\":{\"network\":\"tcp\",\"tcpSettings\":{\"header\":{\"type\":\"none\"}}}}],\"dns\":{\"hosts\":{\"domain:googleapis.cn\":\"googleapis.com\",\"dns.google\":\"8.8.8.8\"},\"servers\":[\"8.8.8.8\",\"8.8.4.4\"]}}";
        /// <summary>
        /// Same inbounds as base_vmess plus a direct outbound and routing. Domains in geosite:cn
        /// and private or geoip:cn addresses go direct, and geolocation-!cn goes through the proxy.
        /// Logging is set to debug.
        /// </summary>
        const String cn_vmess = "{\"remark\":\"Project X\",\"log\":{\"loglevel\":\"debug\"},\"inbounds\":[{\"protocol\":\"http\",\"port\":20085,\"tag\":\"http\",\"listen\":\"127.0.0.1\"},{\"settings\":{\"udp\":true,\"auth\":\"noauth\"},\"protocol\":\"socks\",\"port\":20086,\"sniffing\":{\"enabled\":true,\"destOverride\":[\"http\",\"tls\"]},\"tag\":\"socks\",\"listen\":\"127.0.0.1\"}],\"outbounds\":[{\"protocol\":\"vmess\",\"tag\":\"proxy\",\"settings\":{\"vnext\":[{\"address\":\"____server____\",\"port\":____port____,\"users\":[{\"id\":\"____uuid____\",\"alterId\":0}]}]},\"streamSettings\":{\"network\":\"tcp\",\"realitySettings\":null,\"tcpSettings\":{\"header\":{\"type\":\"none\"}}}},{\"protocol\":\"freedom\",\"tag\":\"direct\"}],\"routing\":{\"domainStrategy\":\"IPIfNonMatch\",\"rules\":[{\"type\":\"field\",\"domain\":[\"geosite:cn\"],\"outboundTag\":\"direct\"},{\"type\":\"field\",\"ip\":[\"geoip:private\",\"geoip:cn\"],\"outboundTag\":\"direct\"},{\"type\":\"field\",\"domain\":[\"geosite:geolocation-!cn\"],\"outboundTag\":\"proxy\"}]},\"dns\":{\"hosts\":{\"domain:googleapis.cn\":\"googleapis.com\",\"dns.google\":\"8.8.8.8\"},\"servers\":[\"8.8.8.8\",\"8.8.4.4\"]}}";

        /// <summary>
        /// Set only from StartVPN's return code in Start and cleared in Stop; it is not checked
        /// against the native side.
        /// </summary>
        public static bool isConnected = false;


        [DllImport("xray.dll", CharSet = CharSet.Ansi)]//C#使用C++的char*类型，使用String来接收
        public static extern int StartVPN([MarshalAs(UnmanagedType.LPStr)] String json, [MarshalAs(UnmanagedType.LPStr)] String url);

        [DllImport("xray.dll", CharSet = CharSet.Ansi)]
        public static extern void StopVPN();

        [DllImport("xray.dll", CharSet = CharSet.Ansi)]//C#使用C++的char*类型，使用String来接收
        public static extern void SetV2Env([MarshalAs(UnmanagedType.LPStr)] String geoip_dir);

        [DllImport("xray.dll", CharSet = CharSet.Ansi)]
        public static extern int StartSingBox([MarshalAs(UnmanagedType.LPStr)] String config, [MarshalAs(UnmanagedType.LPStr)] String ip, [MarshalAs(UnmanagedType.LPStr)] String workingDir);

        [DllImport("xray.dll", CharSet = CharSet.Ansi)]
        public static extern int StopSingBox();
        /// <summary>
        /// Defaults to the folder of the running executable; SetWorkingDir replaces it. It is used
        /// for SetV2Env, StartSingBox and the helper executables.
        /// </summary>
        static String workingDir= Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
        public static  void Start(String ip, int port, String uuid,bool isDriver)
        {
            // Quietly does nothing for an empty address or UUID; no log entry is written.
            if(ip.Length==0||uuid.Length==0)
            {
                return;
            }
            VMess vmess = new VMess();
            vmess.add = ip;
            vmess.port = port;
            vmess.id = uuid;
            vmess.tls = "";
            vmess.type = "none";
            vmess.net = "tcp";
            vmess.path = "";
            vmess.aid = "0";
            String vmessUrl = "";
            try
            {
                String vmessStr = JsonSerializer.Serialize(vmess);
                vmessUrl = "vmess://" + Convert.ToBase64String(Encoding.UTF8.GetBytes(vmessStr));
            }
            catch (Exception)
            {
                LogHelper.WriteLog("配置信息错误 错误代码:201");
                return;
            }
            String config = base_vmess;
            // The routed config is used only when not in driver mode and not in global mode.
            // isDriver=false with global off gives cn_vmess; any other combination keeps
            // base_vmess.
            if(!isDriver && !AccelTools.IsGlobal())
            {
                config = cn_vmess;
                // Called only on the path whose config relies on geosite and geoip rules.
                SetV2Env(workingDir);
            }

            try
            {
                config = config.Replace("____server____", ip);
                config = config.Replace("____port____", port.ToString());
                config = config.Replace("____uuid____", uuid);
            }
            catch (Exception ex)
            {
                LogHelper.WriteLog("配置信息错误 错误代码:301");
            }
            // A live session is torn down first, including its system proxy, so the new start
            // replaces it rather than stacking on it.
            if (isConnected)
            {
                Stop();
            }
            int code = StartVPN(config, vmessUrl);
            // Only a return of 1 counts as connected; any other value is logged as the error code
            // below.
            isConnected = code == 1;
            if (isConnected)
            {
                if(isDriver)
                {
                    // Driver mode skips the system proxy and starts sing-box instead, with a file
                    // name chosen by the global setting and the server IP.
                    StartSingBox(AccelTools.IsGlobal() ? "global.json" : "ai.json", ip ,workingDir);
                }else{
                    UpdateSystemProxy();
                }
            }
            else
            {
                LogHelper.WriteLog("加速器启动失败 错误代码:" + code);
            }
        }

        /// <summary>
        /// Stops sing-box and removes the system proxy whatever mode Start used.
        /// </summary>
        public   static void Stop()
        {
            StopSingBox();
            CancelSystemProxy();
            isConnected = false;
            StopVPN();
        }

        public static void SetWorkingDir(String dir)
        {
            workingDir=dir;

        }
        private static void UpdateSystemProxy()
        {
            // A version string starting with "6." means Windows NT 6.x. There the proxy is changed
            // by an elevated helper instead of the registry code in MyTools.
            if (Environment.OSVersion.Version.ToString().StartsWith("6."))
            {
                // The helper is looked up in workingDir, the program's folder, whatever the
                // current directory is.
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = workingDir + "\\Win7Proxy.exe",
                    Arguments = "",
                    WorkingDirectory = workingDir,
                    UseShellExecute = true,
                    CreateNoWindow = true,//不创建窗口
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                };
                // Process.Start does not wait for the helper. Disposing releases only this Process
                // object, and the helper keeps running.
                using (Process process = new Process()) {
                    process.StartInfo = psi;
                    try {
                        process.Start();
                    } catch (Win32Exception ex) {
                        // A missing helper or a declined elevation prompt leaves the proxy as it was.
                        LogHelper.WriteLog("系统代理设置失败:" + ex.Message);
                    }
                }
            }
            else
            {
                MyTools.UpdateSystemProxy();
            }
        }

        private static void CancelSystemProxy()
        {
            // Same version split as UpdateSystemProxy, with the undo helper Win7UNProxy.exe.
            if (Environment.OSVersion.Version.ToString().StartsWith("6."))
            {
                ProcessStartInfo psi = new ProcessStartInfo()
                {
                    FileName = workingDir + "\\Win7UNProxy.exe",
                    Arguments = "",
                    WorkingDirectory = workingDir,
                    UseShellExecute = true,
                    CreateNoWindow = true,//不创建窗口
                    WindowStyle = ProcessWindowStyle.Hidden,
                    Verb = "runas",
                };
                using (Process process = new Process()) {
                    process.StartInfo = psi;
                    try {
                        process.Start();
                    } catch (Win32Exception ex) {
                        // A missing helper or a declined elevation prompt leaves the proxy as it was.
                        LogHelper.WriteLog("系统代理设置失败:" + ex.Message);
                    }
                }
            }
            else
            {
                // Clears the registry proxy settings for the current user.
                MyTools.CancelSystemProxy();
            }
        }
    }
}
