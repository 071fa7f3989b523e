/*
 * Holds a system inventory for JSON. JsonProperty maps the camelCase properties to snake_case
 * keys, and name keeps its own spelling. Every member is nullable, and Newtonsoft writes unset
 * ones as null by default.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace MimeTor
{
    public class SysInfo
    {
        [JsonProperty("ml_version")]
        public string? mlVersion { get; set; }
        public string? name { get; set; }
        [JsonProperty("windows_version")]
        public string? windowsVersion { get; set; }
        [JsonProperty("cpu_architecture")]
        public string? cpuArchitecture { get; set; }
        [JsonProperty("dotnet_frameworks_installed")]
        public List<string>? dotNetFrameworksInstalled { get; set; }
        [JsonProperty("dotnet_runtimes_installed")]
        public List<string>? dotNetRuntimesInstalled { get; set; }
        [JsonProperty("vc_redistributables_installed")]
        public List<string>? vcRedistributablesInstalled { get; set; }
    }
}
