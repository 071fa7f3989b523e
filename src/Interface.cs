using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace MimeTor
{
    /// <summary>
    /// One network interface; the JsonProperty names are the JSON keys.
    /// </summary>
    public class Interface
    {
        [JsonProperty("name")]
        public string Name { get; set; }
        [JsonProperty("mac")]
        public string Mac { get; set; }
        [JsonProperty("ip")]
        public string Ip { get; set; }
        [JsonProperty("type")]
        public string Type { get; set; }
    }
}
