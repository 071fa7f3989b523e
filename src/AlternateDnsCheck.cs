/*
 * Finds the machine's active wired or wireless adapter with an IPv4 gateway, reads which DNS
 * servers it is set to use besides its gateway, and can reset those settings through PowerShell.
 * The adapter is chosen once, in the constructor, and may be null. CheckForActiveAdapter should
 * succeed before the other methods are called, because they use the adapter without a null check.
 * CheckForAlternateAddresses fills the two address lists that the getters and the clearing log
 * read, so call it first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using Serilog;
namespace MimeTor
{
    public class AlternateDnsCheck
    {
        /// <summary>
        /// Attached to every log entry as its "Tag" property.
        /// </summary>
        private const string logTag = "AlternateDnsCheck";

        // The adapter connected with an upstream connection
        private NetworkInterface ActiveAdapter { get; set; }

        // Alternate DNS Servers
        private List<IPAddress> IpV4AlternateAddresses { get; set; }
        private List<IPAddress> IpV6AlternateAddresses { get; set; }

        public AlternateDnsCheck()
        {
            IpV4AlternateAddresses = new List<IPAddress>();
            IpV6AlternateAddresses = new List<IPAddress>();
            // Takes the first adapter that passes all three tests, in the order the system lists
            // them; null if none qualify.
            ActiveAdapter = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(ni =>
            {
                // adapters must report operational
                if (ni.OperationalStatus != OperationalStatus.Up)
                    return false;

                // must be a hard type
                if (ni.NetworkInterfaceType != NetworkInterfaceType.Ethernet && ni.NetworkInterfaceType != NetworkInterfaceType.Wireless80211)
                    return false;

                // must be an upstream connection
                return ni.GetIPProperties().GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork);
            });
        }

        public bool CheckForActiveAdapter() {
            // Checks the status again because the adapter can go down after construction.
            return ActiveAdapter != null && ActiveAdapter.OperationalStatus == OperationalStatus.Up;
        }

        public bool CheckForAlternateAddresses()
        {
            IPInterfaceProperties ipProperties = ActiveAdapter.GetIPProperties();
            IpV4AlternateAddresses = ipProperties.DnsAddresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetwork).Where(ip => !ipProperties.GatewayAddresses.Any(g => g.Address.Equals(ip))).ToList();
            IpV6AlternateAddresses = ipProperties.DnsAddresses.Where(ip => ip.AddressFamily == AddressFamily.InterNetworkV6).Where(ip => !ipProperties.GatewayAddresses.Any(g => g.Address.Equals(ip))).ToList();
            if (IpV4AlternateAddresses.Count > 0 || IpV6AlternateAddresses.Count > 0)
            {
                return true;
            } else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns "" when fewer than one IPv4 server was found; the other getters do the same,
        /// using index 1 and a required count of 2 for the secondary.
        /// </summary>
        public string GetPrimary4Server()
        {
            if(IpV4AlternateAddresses.Count < 1)
            {
                return "";
            }
            return IpV4AlternateAddresses[0].ToString();
        }

        public string GetSecondary4Server()
        {
            if (IpV4AlternateAddresses.Count < 2)
            {
                return "";
            }
            return IpV4AlternateAddresses[1].ToString();
        }

        public string GetPrimary6Server()
        {
            if (IpV6AlternateAddresses.Count < 1)
            {
                return "";
            }
            return IpV6AlternateAddresses[0].ToString();
        }

        public string GetSecondary6Server()
        {
            if (IpV6AlternateAddresses.Count < 2)
            {
                return "";
            }
            return IpV6AlternateAddresses[1].ToString();
        }

        public bool ClearAlternateDnsAddresses()
        {
            // Doubles straight and typographic single quotes so the alias stays inside
            // PowerShell's single-quoted string; an alias Lab's LAN becomes 'Lab''s LAN'.
            // -ResetServerAddresses puts the adapter back to automatic DNS.
            string psCommand = "Set-DnsClientServerAddress -InterfaceAlias '" + Regex.Replace(ActiveAdapter.Name, "['\u2018\u2019\u201A\u201B]", "$0$0") + "' -ResetServerAddresses";

            using (var process = new Process())
            {
                process.StartInfo = new ProcessStartInfo
                {
                    FileName = "powershell",
                    Arguments = "-EncodedCommand " + Convert.ToBase64String(Encoding.Unicode.GetBytes(psCommand)),
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                process.Start();

                string output = process.StandardOutput.ReadToEnd();
                string error = process.StandardError.ReadToEnd();

                // Both streams are read to the end before the wait, so the output logged below is
                // complete.
                process.WaitForExit();

                if (!string.IsNullOrEmpty(output))
                {
                    Log.ForContext("Tag", logTag).Debug("Clearing Alternate DNS Output: " + output);
                }
                if (!string.IsNullOrEmpty(error))
                {
                    Log.ForContext("Tag", logTag).Debug("Clearing Alternate DNS Error: " + error);
                }

                // Logs the addresses from the last CheckForAlternateAddresses call; they are not
                // read again after the reset.
                if (IpV4AlternateAddresses.Count > 0) 
                {
                    foreach (var addr in IpV4AlternateAddresses)
                    {
                        Log.ForContext("Tag", logTag).Debug("Clearing Alternate DNS Server: " + addr.ToString());
                    }
                }

                if (IpV6AlternateAddresses.Count > 0)
                {
                    foreach (var addr in IpV6AlternateAddresses)
                    {
                        Log.ForContext("Tag", logTag).Debug("Clearing Alternate DNS Server: " + addr.ToString());
                    }
                }
            }

            // The result does not depend on the PowerShell output or error text, which is only
            // logged.
            return true;
        }
    }
}
