using System.Net;
using DnsClient;
using System.Net.Sockets;
using Microsoft.Win32;
using Serilog;

namespace MimeTor
{
    /// <summary>
    /// Follows the proxy host's address: the service is restarted whenever it moves away from
    /// the address in the registry value CachedIP ("ip:port").
    /// </summary>
    public class DNSTTLManager
    {
        private static string logTag = "DNSTTLManager";
        private readonly string _proxyHost;

        public DNSTTLManager(string proxyHost)
        {
            _proxyHost = proxyHost;
        }

        /// <summary>
        /// Resolves the proxy host through the NAME_SERVER setting; a new address replaces the host part of CachedIP, keeping its
        /// port, and restarts the service.
        /// </summary>
        public void DoCheckDNS()
        {
            try
            {
                var lookup = new LookupClient(IPAddress.Parse(Properties.Settings.Default.NAME_SERVER));
                string address = lookup.GetHostEntry(_proxyHost).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
                using (RegistryKey key = Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH, true))
                {
                    string[] cachedIP = ((string)key.GetValue("CachedIP") ?? "").Split(':');
                    Log.ForContext("Tag", logTag).Information($"{_proxyHost} resolves to {address}, cached {cachedIP[0]}");
                    if (cachedIP[0] == address)
                    {
                        return;
                    }
                    key.SetValue("CachedIP", address + ":" + (cachedIP.Length > 1 ? cachedIP[1] : ""));
                }
                Log.ForContext("Tag", logTag).Information("Proxy address changed, restarting MimeTor");
                MimeTorContext.RestartMimeTor();
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information("DNS check failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Checks again when the record's TTL has run out, then monitors anew.
        /// </summary>
        public void DoMonitor()
        {
            var trigger = new TTLTrigger(_proxyHost);
            trigger.OnTtlTriggered += () =>
            {
                DoCheckDNS();
                DoMonitor();
            };
        }
    }
}
