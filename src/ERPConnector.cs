/*
 * Registers this device with a licensing server, then makes signed config and version calls that
 * the server can check. Registration stores the returned device and key CIDs under
 * HKEY_LOCAL_MACHINE. Later calls sign a Paseto header built from those CIDs and the connector's
 * ED25519 key. Registration and the time call first probe each port over plain HTTP to choose
 * _activePort and then send one request there. The config and version calls instead try each port
 * in _ports in order and stop at the first 2xx answer. If a signed call gets a 401, the clock is
 * resynced through NtpTimeSyncer and the call runs again, at most five times. Outcomes come back
 * as a bool or string, with reasons passed through ref parameters rather than thrown.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Timer = System.Timers.Timer;

namespace MimeTor
{
    /// <summary>
    /// State is loaded from the registry in the constructor and changed by registration and by
    /// successful calls. Each method builds its own HttpClient. When a signed request is refused,
    /// this instance is passed to NtpTimeSyncer.GetTimeViaApi.
    /// </summary>
    public class ERPConnector
    {
        public ERPConnector()
        {
            Version version = Assembly.GetExecutingAssembly().GetName().Version;
            string versionWithoutRevision = $"{version.Major}.{version.Minor}.{version.Build}";
            _baseEndpoint = Properties.Settings.Default.API_BASE_URL;
            _userAgentString = $"MimeTor/{versionWithoutRevision}";
            _ed25519Key = new CryptographicKey();
            _registryPath = Properties.Settings.Default.REG_PATH;
            // These are cached copies of the registry values. Each is an empty string when the key
            // or value is missing, which IsDeviceRegistered treats as not registered.
            _keyCid = RetrieveKeyCid();
            _deviceCid = RetrieveDeviceCid();
            _deviceLicense = RetrieveDeviceLicense();
            // Stays 0 until IsEndpointReachable or a successful GetLatestVersion records a port
            // that answered.
            _activePort = 0;
            // Entries that are not integers are dropped. A setting of "8040, x ,5938" gives [8040,
            // 5938]. An empty setting splits to a single empty entry and gives an empty list.
            _ports = Properties.Settings.Default.ALTERNATE_PORTS
                .Split(',')
                .Select(port => int.TryParse(port.Trim(), out var p) ? p : (int?)null)
                .Where(p => p.HasValue)
                .Select(p => p.Value)
                .ToList();
            // 443 is always tried first, so [8040, 5938] becomes [443, 8040, 5938]. If the setting
            // also lists 443, it stays in the list and is tried twice.
            _ports.Insert(0, 443);
        }

        // Define the timeout span
        private readonly TimeSpan _registrationTimeout = TimeSpan.FromSeconds(5);
        /// <summary>
        /// This is the per-port timeout for the signed config and version calls. The 5-second
        /// timeout above covers registration, the time call and each reachability probe.
        /// </summary>
        private readonly TimeSpan _otherTimeout = TimeSpan.FromSeconds(1.5);

        /// <summary>
        /// Attached as the Tag property on every log entry written here, which the file output
        /// template prints in brackets.
        /// </summary>
        private string logTag = "ERPConnector";

        /// <summary>
        /// Ports in try order. Both the probes and the signed calls walk this list front to back.
        /// Its Count is compared with the timeout counters to tell "every port timed out" apart
        /// from other failures.
        /// </summary>
        private List<int> _ports;

        // url for server, needs to be full url WITH trailing slash
        private string _baseEndpoint { get; set; }

        // Once public key is registered with server, will use this for auth
        private CryptographicKey _ed25519Key { get; set; }

        private CryptographicKey _defaultEd25519Key { get; set; }

        // The device license provided by the administrator to the site
        private string _deviceLicense { get; set; }

        // device cid stored in the registry
        private string _deviceCid { get; set; }

        // key cid stored in the registry - pub key
        private string _keyCid { get; set; }

        // user agent
        private string _userAgentString { get; set; }

        // System UUID
        private string _systemUUID { get; set; }

        /// <summary>
        /// Subkey under HKEY_LOCAL_MACHINE that holds the KeyCid, DeviceCid and License values.
        /// </summary>
        private string _registryPath { get; set; }

        private int _activePort { get; set; }

        // function to read/write to the registry values
        private void SaveKeyCid(string cid)
        {
            // CreateSubKey opens the subkey with write access, creating it first if it is absent.
            // The using declaration closes it when the method returns.
            using var registryKey = Registry.LocalMachine.CreateSubKey(_registryPath);
            registryKey.SetValue("KeyCid", cid);
        }
        /// <summary>
        /// Works like SaveKeyCid but writes the DeviceCid value. Register calls both after a 200
        /// response.
        /// </summary>
        private void SaveDeviceCid(string cid)
        {
            using var registryKey = Registry.LocalMachine.CreateSubKey(_registryPath);
            registryKey.SetValue("DeviceCid", cid);
        }

        // function to read/write to the registry values
        private string RetrieveKeyCid()
        {
            // Opened read-only. OpenSubKey returns null when the subkey is missing, which falls
            // through to String.Empty.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath, false))
            {
                if (key != null)
                {
                    Object o = key.GetValue("KeyCid");
                    if (o != null)
                    {
                        // ToString turns any stored value type into text, so a non-string value
                        // still comes back as a string.
                        return o.ToString();
                    }
                }
            }
            return String.Empty;
        }
        // function to read/write to the registry values
        private string RetrieveDeviceCid()
        {
            // Same lookup as RetrieveKeyCid, for the DeviceCid value.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath, false))
            {
                if (key != null)
                {
                    Object o = key.GetValue("DeviceCid");
                    if (o != null)
                    {
                        return o.ToString();
                    }
                }
            }
            return String.Empty;
        }
        private string RetrieveDeviceLicense()
        {
            // Reads the License value. The constructor uses it to seed _deviceLicense, which
            // GetConfigByLicense compares against.
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(_registryPath, false))
            {
                if (key != null)
                {
                    Object o = key.GetValue("License");
                    if (o != null)
                    {
                        return o.ToString();
                    }
                }
            }
            return String.Empty;
        }
        /// <summary>
        /// Reads the registry on every call rather than using the cached fields, so it sees values
        /// written since construction. Both CIDs must be non-empty for this to return true.
        /// </summary>
        public bool IsDeviceRegistered()
        {
            if (String.IsNullOrEmpty(RetrieveKeyCid()) ||
                String.IsNullOrEmpty(RetrieveDeviceCid()))
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Posts the license, the public key and the system UUID. If the registry already holds a
        /// device CID it sends nothing and returns true. On false, msg carries a reason meant for
        /// the user.
        /// </summary>
        private bool Register(ref string msg)
        {

            string endpoint = _baseEndpoint + "orbit/mimetor/register/";
            var signer = new SignedAuthenticationKey(_ed25519Key);
            // The header is built from the cached CIDs, which are still empty strings on a device
            // that has never registered.
            var authHeader = signer.CreateAuthHeader(_keyCid, _deviceCid);

            // This is the representation of the MimeTor public ED25519 key
            var registrationKeyPem = _ed25519Key.ConvertToDerAndReturnPem().TrimEnd();

            // The whole PEM text is Base64-encoded, so the server receives Base64 of the PEM
            // string rather than the raw DER bytes.
            var b64pubkey = Convert.ToBase64String(Encoding.ASCII.GetBytes(registrationKeyPem));
            // _systemUUID is null unless RegisterWithUmbrellaServer has set it, in which case the
            // serializer writes JSON null for system_uuid.
            string registrationBody = JsonConvert.SerializeObject(new
            {
                // No device CID is present so need to supply a license
                license = _deviceLicense,
                pub_key_body = b64pubkey,
                system_uuid = _systemUUID
            });

            // check connectivity
            HttpConnectionStatus status = IsEndpointReachable(endpoint);
            // A successful probe leaves the answering port in _activePort, and the POST below is
            // sent to that port.
            switch (status)
            {
                case HttpConnectionStatus.Failure:
                    msg = "Unable to connect to license server on ports 443, 5938, or 8040. Check your internet connection and try again.";
                    return false;
                case HttpConnectionStatus.Timeout:
                    msg = "Network connection timed out. Please try again or use a different network.";
                    return false;
                case HttpConnectionStatus.Success:
                    break;
            }

            try
            {
                // UriBuilder replaces only the port. The scheme, host and path all come from the
                // base endpoint.
                var builder = new UriBuilder(endpoint)
                {
                    Port = _activePort
                };

                Uri url = builder.Uri;
                using (var httpClient = new HttpClient { Timeout = _registrationTimeout })
                {
                    // Re-reads the registry, so a device CID saved since construction skips the
                    // POST and the method returns true.
                    _deviceCid = RetrieveDeviceCid();
                    if (String.IsNullOrEmpty(_deviceCid))
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Paseto", authHeader);
                        httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgentString);
                        Serilog.Log.ForContext("Tag", logTag).Information("User Agent String: " + _userAgentString);

                        // Send is synchronous, and .Result on the body read also blocks this
                        // thread until the body arrives.
                        var response = httpClient.Send(new HttpRequestMessage(HttpMethod.Post, url.ToString()) { Content = new StringContent(registrationBody, Encoding.UTF8, "application/json") });
                        string registrationResponse = response.Content.ReadAsStringAsync().Result;
                        if (!String.IsNullOrEmpty(registrationResponse))
                        {
                            // msg first holds the HTML-decoded body. The known error statuses
                            // below then overwrite it with their own text.
                            msg = WebUtility.HtmlDecode(registrationResponse);
                            Serilog.Log.ForContext("Tag", logTag).Information("MimeTor Registration Response body:");
                            Serilog.Log.ForContext("Tag", logTag).Information(msg);
                        }
                        switch (response.StatusCode)
                        {
                            case HttpStatusCode.OK:
                                // JObject.Parse throws on a 200 body that is not JSON. That
                                // exception lands in the general catch, which leaves msg as the
                                // body and returns false.
                                JObject o = JObject.Parse(registrationResponse);
                                // The null-conditional operator gives null for a missing key
                                // instead of throwing.
                                _deviceCid = o["device_cid"]?.ToString();
                                _keyCid = o["key_cid"]?.ToString();
                                // Persisting both CIDs lets IsDeviceRegistered report true on
                                // later runs and in new instances.
                                SaveDeviceCid(_deviceCid);
                                SaveKeyCid(_keyCid);
                                break;
                            case HttpStatusCode.Conflict:
                                msg = "License was previously activated. Contact " + Properties.Settings.Default.CONTACT_SUPPORT_NAME + " to reset the license for this device.";
                                return false;
                            case HttpStatusCode.BadRequest:
                                msg = "License already in use. Contact " + Properties.Settings.Default.CONTACT_SUPPORT_NAME + " to request a new license for this device.";
                                return false;
                            case HttpStatusCode.NotFound:
                                msg = "Invalid license key. Please check the license and try again.";
                                return false;
                            case HttpStatusCode.Unauthorized:
                                msg = "The user is not authorized. Authentication is required";
                                return false;
                            case HttpStatusCode.Forbidden:
                                msg = "You don't have the permission to access the requested resource";
                                return false;
                            // Any other status puts the body into msg. EnsureSuccessStatusCode
                            // then throws for non-2xx codes, and the HttpRequestException handler
                            // replaces msg with the exception text. A 2xx other than 200 passes
                            // the check and returns true without saving CIDs.
                            default:
                                msg = registrationResponse;
                                break;
                        }

                        // Ensure we always get a success response from the server
                        response.EnsureSuccessStatusCode();
                    }
                    // Also reached when a device CID already existed and no request was sent.
                    return true;
                }
            }
            catch (TaskCanceledException te)
            {
                // Handle the case where the operation timed out
                msg += $"Timeout for MimeTor registration occurred on port {_activePort}. " +
                      $"Please try registration again on a faster internet connection.\n";

                // The timeout text is appended, so it follows whatever msg already held, such as a
                // response body. HttpClient reports its own Timeout as a TaskCanceledException.
                Serilog.Log.ForContext("Tag", logTag).Information(msg);
                return false;
            }
            catch (HttpRequestException e)
            {
                // Uses the inner exception's message when one exists, otherwise the outer message.
                msg = e.InnerException?.Message ?? e.Message;
            }
            catch (Exception e)
            {
                // Any other error, such as a JSON parse failure, is logged only at Debug level and
                // leaves msg unchanged.
                Serilog.Log.ForContext("Tag", logTag).Debug($"Error with MimeTor registration on port {_activePort}: {e.Message}");
            }
            Serilog.Log.ForContext("Tag", logTag).Information(msg);
            return false;
        }

        /* Gets the current UTC time based on the server clock */
        public string GetNtpTime(ref string msg)
        {
            // Sends an unsigned GET with no Authorization header. It returns the raw body on 200,
            // null when no port is reachable, and String.Empty on any other failure.
            var endpoint = _baseEndpoint + "clock/api/";
            // Check connectivity
            HttpConnectionStatus status = IsEndpointReachable(endpoint);
            switch (status)
            {
                case HttpConnectionStatus.Failure:
                    msg = "Unable to connect to time server on ports 443, 5938, or 8040. Check your internet connection and try again.";
                    return null;
                case HttpConnectionStatus.Timeout:
                    msg = "Network connection timed out. Please try again or use a different network.";
                    return null;
                case HttpConnectionStatus.Success:
                    break;
            }

            try
            {
                var builder = new UriBuilder(endpoint)
                {
                    Port = _activePort
                };

                Uri url = builder.Uri;
                // Uses the 5-second timeout and the port chosen by the probe above.
                using (var httpClient = new HttpClient { Timeout = _registrationTimeout })
                {
                    httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgentString);
                    Serilog.Log.ForContext("Tag", logTag).Information("User Agent String: " + _userAgentString);
                    var request = new HttpRequestMessage(HttpMethod.Get, url.ToString());
                    var response = httpClient.Send(request);
                    string responseBody = response.Content.ReadAsStringAsync().Result;
                    if (!String.IsNullOrEmpty(responseBody))
                    {
                        // On success msg holds the decoded body, but the return value is the body
                        // as received.
                        msg = WebUtility.HtmlDecode(responseBody);
                        Serilog.Log.ForContext("Tag", logTag).Information("MimeTor Time API Response body:");
                        Serilog.Log.ForContext("Tag", logTag).Information(msg);
                    }

                    if (response.StatusCode == HttpStatusCode.OK)
                    {
                        return responseBody;
                    }
                    // A non-200 body ends up in msg. EnsureSuccessStatusCode throws for non-2xx
                    // codes. A 2xx other than 200 falls out of the block instead. Either way the
                    // method returns String.Empty.
                    msg = responseBody;
                    response.EnsureSuccessStatusCode();
                }
            }
            catch (Exception e)
            {
                // Every exception type is caught here, and msg keeps its earlier content.
                Serilog.Log.ForContext("Tag", logTag).Debug($"Error with MimeTor registration on port {_activePort}: {e.Message}");
            }
            Serilog.Log.ForContext("Tag", logTag).Information(msg);
            return String.Empty;
        }

        /*
        1. Checks for the appropriate access cids in the registry
        2. If not found, calls the registration endpoint and supplies license, public key and system uuid
        3. If successful, updates registry
        4. Returns success with device cid, key cid, and message for caller       
        */
        public bool RegisterWithUmbrellaServer(string license, string systemUUID, ref string msg, ref string deviceCid, ref string keyCid)
        {
            // Assign the license based on args
            _deviceLicense = license;
            // Both arguments are stored on the instance. GetConfigByLicense later compares the
            // license, and Register puts the UUID into its body.
            _systemUUID = systemUUID;

            // Registration runs only when the registry lacks either CID.
            if (!IsDeviceRegistered())
            {
                if (Register(ref msg))
                {
                    deviceCid = _deviceCid;
                    keyCid = _keyCid;
                    return true;
                }
                return false;
            }
            else
            {
                // Refreshes the cached fields from the registry, so later signed calls use the
                // stored CIDs.
                deviceCid = _deviceCid = RetrieveDeviceCid();
                keyCid = _keyCid = RetrieveKeyCid();
                // Covers a registry value that was removed between IsDeviceRegistered and these
                // reads.
                if (deviceCid == "" || _keyCid == "")
                {
                    return false;
                }
            }
            return true;
        }

        public bool PostConfigUpdated(SysInfo sysInfo, ref string serverResponse, ref string msg, int retryCount = 0)
        {
            // The path ends with the cached device CID, which is an empty string before
            // registration.
            string endpoint = _baseEndpoint + "orbit/mimetor/config_updated/" + _deviceCid;
            var signer = new SignedAuthenticationKey(_ed25519Key);
            // The header is built once per call. A retry after a clock change re-enters the
            // method, so it builds a new header.
            var authHeader = signer.CreateAuthHeader(_keyCid, _deviceCid);

            int failureCount = 0;
            string lastError = "";

            // Checked at the start of each call. Calls with retryCount 0 through 4 send requests,
            // so a run of 401 answers causes at most five clock resyncs before this message is
            // returned.
            if (retryCount >= 5)
            {
                msg = "Max retries exceeded while trying to post config updated.";
                return false;
            }

            // Ports are tried in order and the first 2xx ends the loop. This method does not
            // update _activePort.
            foreach (int port in _ports)
            {
                try
                {
                    var builder = new UriBuilder(endpoint)
                    {
                        Port = port
                    };

                    Uri url = builder.Uri;

                    // Each port gets a fresh client with the 1.5-second timeout, so a pass over
                    // three silent ports takes about 4.5 seconds.
                    using (var httpClient = new HttpClient { Timeout = _otherTimeout })
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Paseto", authHeader);
                        httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgentString);
                        
                        // The header value is an empty string when the installed version cannot be
                        // read from the uninstall key.
                        httpClient.DefaultRequestHeaders.Add("X-MimeTor-Version", getMimeTorVersion());
                        
                        // Content will just be the same sysinfo
                        var requestBody = JsonConvert.SerializeObject(sysInfo);
                        var request = new HttpRequestMessage(HttpMethod.Post, url)
                        {
                            Content = new StringContent(requestBody, Encoding.UTF8, "application/json")
                        };

                        var response = httpClient.Send(request);
                        // A 401 is handled before EnsureSuccessStatusCode, so it triggers a clock
                        // resync instead of a move to the next port.
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            var timeSyncer = new NtpTimeSyncer();
                            // Blocks on the asynchronous time fetch. A false result ends the call
                            // without trying other ports.
                            bool waitResult = timeSyncer.GetTimeViaApi(this).Result;
                            if (!waitResult)
                            {
                                // False result means we couldn't resync
                                msg = "Client is unauthorized, and cannot access NTP time server. Please try setting correct time manually";
                                Serilog.Log.ForContext("Tag", logTag).Information(msg);

                                return false;
                            }

                            // Only when the clock is actually set does the method wait and retry.
                            // Otherwise it returns false.
                            if (timeSyncer.SetSystemTime())
                            {
                                // Set system time then retry
                                Serilog.Log.ForContext("Tag", logTag).Information("Waiting to post config updated ...");
                                // The post-increment gives the delay the current count, while the
                                // recursive call gets count + 1 and starts again from the first
                                // port.
                                RetryDelayHelper.ExponentialDelay(retryCount++, 500, 16000);
                                return PostConfigUpdated(sysInfo, ref serverResponse, ref msg, retryCount);
                            }
                            else
                            {
                                msg = "Cannot set system clock";
                                return false;
                            }
                        }

                        var responseBody = response.Content.ReadAsStringAsync().Result;

                        // Ensure we always get a success response from the server
                        response.EnsureSuccessStatusCode();

                        Serilog.Log.ForContext("Tag", logTag).Information(responseBody);
                        serverResponse = responseBody;
                        return true;
                    }
                }
                catch (TaskCanceledException ex)
                {
                    msg = $"Timeout occurred on port {port}. Returning failure";
                    Serilog.Log.ForContext("Tag", logTag).Information(msg);
                    // Timeouts are counted and the loop moves to the next port. msg is overwritten
                    // after the loop if no port succeeds.
                    failureCount++;
                }
                catch (HttpRequestException ex)
                {
                    // Handle HTTP request failure, try next port
                    lastError = ex.Message;
                    Serilog.Log.ForContext("Tag", logTag).Information(
                        $"Failed to update config on {port}: {lastError}. Trying next port...");
                    // Connection errors land here, and so do non-2xx statuses other than 401
                    // through EnsureSuccessStatusCode. lastError keeps only the most recent
                    // message.
                    continue;
                }
                catch (Exception ex)
                {
                    // Handle other exceptions
                    msg = $"Error on port {port}: {ex.Message}";
                    Serilog.Log.ForContext("Tag", logTag).Information(msg);
                    // Any other exception stops the attempt without trying the remaining ports.
                    return false;
                }
            }

            // failure count == _ports.Count means that all ports have timed out
            if (failureCount == _ports.Count)
            {
                // With ports 443, 8040 and 5938 all timing out, failureCount is 3 and this branch
                // is taken. Two timeouts and one refused connection give 2, so the else branch
                // reports the refusal text.
                msg = "Config update timed out on any available port. " + lastError;
            }
            else
            {
                msg = "Not able to update config on any available port. " + lastError;
            }
            Serilog.Log.ForContext("Tag", logTag).Information(msg);

            
            return false;
        }

        /*
            Gets the posted device config from the server using the device CID 
        */
        public bool GetConfigByLicense(string license, ref string serverResponse, ref string msg)
        {
            // We can only pull the config if the license matched the device license
            // otherwise, fail
            if (license == _deviceLicense && !String.IsNullOrEmpty(_deviceCid))
            {
                // Requires a license equal to the one loaded from the registry or set by
                // RegisterWithUmbrellaServer, plus a known device CID. The == comparison is
                // ordinal and case-sensitive.
                return GetConfigByCid(_deviceCid, ref serverResponse, ref msg);
            }
            else
            {
                serverResponse = "";
                // The earlier msg is appended after the prefix, so any text the caller put there
                // is kept.
                msg = "Cannot retrieve config for license " + license + ". " + msg;
                Serilog.Log.ForContext("Tag", logTag).Information(msg);
                return false;
            }
        }

        public bool GetConfigByCid(string deviceCid, ref string serverResponse, ref string msg, int retryCount = 0)
        {
            // The URL uses the deviceCid argument, while the auth header below is built from the
            // cached _deviceCid and _keyCid.
            string endpoint = _baseEndpoint + "orbit/mimetor/config/" + deviceCid;
            var signer = new SignedAuthenticationKey(_ed25519Key);
            var authHeader = signer.CreateAuthHeader(_keyCid, _deviceCid);

            int failureCount = 0;
            string lastError = "";

            // Same cap as PostConfigUpdated: at most five clock resyncs per outer call.
            if (retryCount >= 5)
            {
                msg = "Max retries exceeded while trying to get the config.";
                return false;
            }
            // Same port walk as PostConfigUpdated, but the successful body is returned without
            // being logged.
            foreach (int port in _ports)
            {
                try
                {
                    var builder = new UriBuilder(endpoint)
                    {
                        Port = port
                    };
                    Uri url = builder.Uri;

                    using (var httpClient = new HttpClient { Timeout = _otherTimeout })
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Paseto", authHeader);
                        httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgentString);
                        
                        httpClient.DefaultRequestHeaders.Add("X-MimeTor-Version", getMimeTorVersion());

                        // body is empty, authorization is done through Paseto
                        var request = new HttpRequestMessage(HttpMethod.Get, url);

                        var response = httpClient.Send(request);
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            var timeSyncer = new NtpTimeSyncer();
                            bool waitResult = timeSyncer.GetTimeViaApi(this).Result;
                            if (!waitResult)
                            {
                                msg = "Client is unauthorized, and cannot access NTP time server. Please try setting correct time manually";

                                Serilog.Log.ForContext("Tag", logTag).Information(msg);
                                return false;
                            }

                            if (timeSyncer.SetSystemTime())
                            {
                                Serilog.Log.ForContext("Tag", logTag).Information("Waiting to get config...");
                                RetryDelayHelper.ExponentialDelay(retryCount++, 500, 16000);
                                // Retries with the same deviceCid argument and the incremented
                                // count, starting from the first port again.
                                return GetConfigByCid(deviceCid, ref serverResponse, ref msg, retryCount);
                            }
                            else
                            {
                                msg = "Cannot set system clock";
                                return false;
                            }
                        }


                        var responseBody = response.Content.ReadAsStringAsync().Result;

                        // Ensure we always get a success response from the server
                        response.EnsureSuccessStatusCode();

                        serverResponse = responseBody;
                        return true;
                    }
                }
                catch (TaskCanceledException)
                {
                    msg = $"Timeout occurred on port {port} during config pull.";
                    Serilog.Log.ForContext("Tag", logTag).Information(msg);
                    // Only timeouts are counted. Refused connections and error statuses go to
                    // lastError instead.
                    failureCount++;
                }
                catch (HttpRequestException ex)
                {
                    // Handle HTTP request failure, try next port
                    lastError = ex.Message;
                    Serilog.Log.ForContext("Tag", logTag).Information(
                        $"Failed to update config on {port}: {lastError}. Trying next port...");
                    continue;
                }
                catch (Exception ex)
                {
                    // Handle other exceptions
                    msg = $"Error on port {port}: {ex.Message}";
                    Serilog.Log.ForContext("Tag", logTag).Information(msg);
                    return false;
                }
            }

            // The timeout message is used only when every entry in _ports timed out.
            if (failureCount == _ports.Count)
            {
                msg = "pull config timed out on all available port. " + lastError;
            }
            else
            {
                msg = "Not able to pull config on any available port." + lastError;
            }
            Serilog.Log.ForContext("Tag", logTag).Information(msg);
            return false;
        }

        /// <summary>
        /// Unlike the config calls, this sends no X-MimeTor-Version header.
        /// </summary>
        public bool GetLatestVersion(ref string versionString, ref string msg, int retryCount = 0)
        {
            // Same structure as GetConfigByCid, with the cached device CID in the path and no
            // version header.
            string endpoint = _baseEndpoint + "orbit/mimetor/latest_version/" + _deviceCid;
            var signer = new SignedAuthenticationKey(_ed25519Key);
            var authHeader = signer.CreateAuthHeader(_keyCid, _deviceCid);

            int failureCount = 0;
            string lastError = "";

            if (retryCount >= 5)
            {
                msg = "Max retries exceeded while trying to get the latest version.";
                return false;
            }
            foreach (int port in _ports)
            {
                try
                {
                    var builder = new UriBuilder(endpoint)
                    {
                        Port = port
                    };
                    Uri url = builder.Uri;

                    using (var httpClient = new HttpClient { Timeout = _otherTimeout })
                    {
                        httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Paseto", authHeader);
                        httpClient.DefaultRequestHeaders.Add("User-Agent", _userAgentString);
                        // body is empty, authorization is done through Paseto
                        var request = new HttpRequestMessage(HttpMethod.Get, url);

                        var response = httpClient.Send(request);
                        if (response.StatusCode == HttpStatusCode.Unauthorized)
                        {
                            var timeSyncer = new NtpTimeSyncer();
                            bool waitResult = timeSyncer.GetTimeViaApi(this).Result;
                            if (!waitResult)
                            {
                                msg = "Client is unauthorized, and cannot access NTP time server. Please try setting correct time manually";

                                Serilog.Log.ForContext("Tag", logTag).Information(msg);
                                return false;
                            }

                            if (timeSyncer.SetSystemTime())
                            {
                                Serilog.Log.ForContext("Tag", logTag).Information("Waiting to get latest version ...");
                                RetryDelayHelper.ExponentialDelay(retryCount++, 500, 16000);
                                return GetLatestVersion(ref versionString, ref msg, retryCount);
                            }
                            else
                            {
                                msg = "Cannot set system clock";
                                return false;
                            }
                        }
                        var responseBody = response.Content.ReadAsStringAsync().Result;

                        // Ensure we always get a success response from the server
                        response.EnsureSuccessStatusCode();

                        Serilog.Log.ForContext("Tag", logTag).Information(responseBody);
                        versionString = responseBody;
                        // Records the port that answered. GetActivePort returns it until the next
                        // reachability probe overwrites it.
                        _activePort = port;
                        return true;
                    }
                }
                catch (TaskCanceledException)
                {
                    msg = $"Timeout occurred on port {port} while getting latest version.";
                    Serilog.Log.ForContext("Tag", logTag).Information(msg);                    
                    failureCount++;
                }
                catch (HttpRequestException ex)
                {
                    // Handle HTTP request failure, try next port
                    lastError = ex.Message;
                    Serilog.Log.ForContext("Tag", logTag).Information(
                        $"Failed to update config on {port}: {lastError}. Trying next port...");
                    continue;
                }
                catch (Exception ex)
                {
                    // Handle other exceptions
                    msg = $"Error on port {port}: {ex.Message}";
                    Serilog.Log.ForContext("Tag", logTag).Information(msg);
                    return false;
                }
            }

            // failureCount counts only timeouts. One refused port among several timeouts therefore
            // gives the second message.
            if (failureCount == _ports.Count)
            {
                msg = "GetLatestVersion timed out on all available port. " + lastError;
            }
            else
            {
                msg = "Not able to GetLatestVersion on any available port. " + lastError;
            }
            Serilog.Log.ForContext("Tag", logTag).Information(msg);
            return false;
        }

        // Function to test HTTP endpoint
        private HttpConnectionStatus TestHttpEndpoint(string url, int port)
        {
            // Forces plain HTTP on the given port whatever the endpoint's scheme is. Each probe
            // waits up to 5 seconds.
            using (var client = new HttpClient())
            {
                // Set the port in the URL
                var builder = new UriBuilder(url)
                {
                    Port = port,
                    Scheme = "http"
                };
                Uri urlWithPort = builder.Uri;

                client.Timeout = _registrationTimeout;

                try
                {
                    // Perform a simple GET request to just check connectivity
                    var response = client.GetAsync(urlWithPort.ToString()).GetAwaiter().GetResult();
                    // Any status except 404 counts as reachable, including 401 or 500, because
                    // only the connection is being tested.
                    if (response.StatusCode != HttpStatusCode.NotFound)
                    {
                        return HttpConnectionStatus.Success;
                    }
                    return HttpConnectionStatus.Failure;
                }
                catch (TaskCanceledException)
                {
                    // HttpClient's own timeout surfaces as a TaskCanceledException.
                    return HttpConnectionStatus.Timeout;
                }
                catch (HttpRequestException)
                {
                    return HttpConnectionStatus.Failure;
                }
            }
        }

        // Overall status is:
        // Timeout if all ports timeout
        // success if any port is succssful
        // failure otherwise
        private HttpConnectionStatus IsEndpointReachable(string endpoint)
        {
            // Stops at the first port that succeeds and stores it in _activePort. With ports 443
            // and 8040, a refused 443 and a timed-out 8040 give timeout_count 1 of 2, so the
            // result is Failure.
            int timeout_count = 0;
            foreach (var port in _ports)
            {
                var status = TestHttpEndpoint(endpoint, port);
                if (status == HttpConnectionStatus.Success)
                {
                    _activePort = port;
                    return HttpConnectionStatus.Success;
                }

                if (status == HttpConnectionStatus.Timeout)
                {
                    timeout_count++;
                }
            }
            if (timeout_count == _ports.Count)
            {
                return HttpConnectionStatus.Timeout;
            }
            return HttpConnectionStatus.Failure;
        }
        /// <summary>
        /// Returns 0 until a probe or GetLatestVersion has succeeded on this instance.
        /// </summary>
        public int GetActivePort()
        {
            return _activePort;
        }

        private string getMimeTorVersion()
        {
            try
            {
                // OpenSubKey returns null when the uninstall entry is missing. GetValue or
                // ToString then throws, and the catch turns that into an empty string.
                using var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\MimeTor");
                return key.GetValue("DisplayVersion").ToString();
            }
            catch (Exception e)
            {
                return "";
            }
        }
    }
}
