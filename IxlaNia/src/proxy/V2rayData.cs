namespace IxlaNia.proxy
{
    public class V2rayData
    {
        /// <summary>
        /// Global template: http on 20085 and socks on 5008, both sent to the VMess outbound.
        /// {0} line IP, {1} user uuid, {2} port.
        /// </summary>
        public const string PROXY_GLOBAL_CONFIG = "{{\"log\":{{\"loglevel\":\"none\"}},\"inbounds\":[{{\"protocol\":\"http\",\"port\":20085,\"tag\":\"http\",\"listen\":\"127.0.0.1\"}},{{\"settings\":{{\"udp\":true,\"auth\":\"noauth\"}},\"protocol\":\"socks\",\"port\":5008,\"sniffing\":{{\"enabled\":true,\"destOverride\":[\"http\",\"tls\"]}},\"tag\":\"socks\",\"listen\":\"127.0.0.1\"}}],\"outbounds\":[{{\"protocol\":\"vmess\",\"tag\":\"proxy\",\"settings\":{{\"vnext\":[{{\"address\":\"{0}\",\"port\":{2},\"users\":[{{\"id\":\"{1}\",\"alterId\":0}}]}}]}},\"streamSettings\":{{\"network\":\"tcp\",\"tcpSettings\":{{\"header\":{{\"type\":\"none\"}}}}}}}}]}}";

        /// <summary>
        /// Split template: as the global one, with geosite:cn domains and private or cn IPs sent to
        /// the direct outbound. The rules need geosite.dat and geoip.dat beside the core.
        /// </summary>
        public const string PROXY_PART_CONFIG = "{{\"log\":{{\"loglevel\":\"none\"}},\"inbounds\":[{{\"protocol\":\"http\",\"port\":20085,\"tag\":\"http\",\"listen\":\"127.0.0.1\"}},{{\"settings\":{{\"udp\":true,\"auth\":\"noauth\"}},\"protocol\":\"socks\",\"port\":5008,\"sniffing\":{{\"enabled\":true,\"destOverride\":[\"http\",\"tls\"]}},\"tag\":\"socks\",\"listen\":\"127.0.0.1\"}}],\"outbounds\":[{{\"protocol\":\"vmess\",\"tag\":\"proxy\",\"settings\":{{\"vnext\":[{{\"address\":\"{0}\",\"port\":{2},\"users\":[{{\"id\":\"{1}\",\"alterId\":0}}]}}]}},\"streamSettings\":{{\"network\":\"tcp\",\"tcpSettings\":{{\"header\":{{\"type\":\"none\"}}}}}}}},{{\"protocol\":\"freedom\",\"tag\":\"direct\"}}],\"routing\":{{\"domainStrategy\":\"IPIfNonMatch\",\"rules\":[{{\"type\":\"field\",\"domain\":[\"geosite:cn\"],\"outboundTag\":\"direct\"}},{{\"type\":\"field\",\"ip\":[\"geoip:private\",\"geoip:cn\"],\"outboundTag\":\"direct\"}}]}}}}";
    }
}
