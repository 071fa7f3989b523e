using Microsoft.Win32;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;

namespace MimeTor
{
    /// <summary>
    /// One network interface; the JsonProperty names, not the underscored property names, are the
    /// JSON keys.
    /// </summary>
    public class Interface
    {
        [JsonProperty("name")]
        public string _name { get; set; }
        [JsonProperty("mac")]
        public string _mac { get; set; }
        [JsonProperty("ip")]
        public string _ip { get; set; }
        [JsonProperty("type")]
        public string _type { get; set; }
    }
}
