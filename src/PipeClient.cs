/*
 * Connects this process to a local server over two one-way named pipes and turns each incoming
 * line into tray actions and a PipeDataReceived event. InitializePipes builds fresh pipe streams
 * and blocks on ConnectAndMonitorPipes, which connects both pipes and then runs three loops side
 * by side. SendMessages drains OutputMessageQueue onto the outgoing pipe, ReceiveMessages pushes
 * each incoming line onto InputMessageQueue, and MonitorAndDelegate parses queued lines as JSON
 * PipeData and acts on their message. The two queues are the state the loops share, and one
 * CancellationTokenSource stops the other loops once any one of them returns. Outgoing commands
 * enter through AddCommandToOutputQueue, which serializes a PipeData with empty string fields.
 */
using Microsoft.Toolkit.Uwp.Notifications;
using Microsoft.Win32;
using Newtonsoft.Json;
using Serilog;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Timers;
using System.Windows.Forms;
using IniParser;
using Timer = System.Timers.Timer;

namespace MimeTor
{
    public partial class PipeClient
    {
        private String logTag = "PipeClient";
        /// <summary>
        /// ConnectAndMonitorPipes waits for the server end of each of these two pipes in turn, so
        /// both must be served before a session starts.
        /// </summary>
        private const string PipeNameToServer = "PipeToMimeTorServer";
        private const string PipeNameFromServer = "PipeFromMimeTorServer";

        /// <summary>
        /// Raised on the MonitorAndDelegate task for every parsed message, before any tray
        /// handling, so subscribers run on a thread-pool thread rather than the UI thread.
        /// </summary>
        public delegate void PipeDataReceivedEventHandler(object sender, PipeDataEventArgs e);
        public event PipeDataReceivedEventHandler PipeDataReceived;

        private NamedPipeClientStream PipeToServer { get; set; }
        private NamedPipeClientStream PipeFromServer { get; set; }

        /// <summary>
        /// Any thread may fill this queue through AddStringToOutputQueue; only SendMessages drains
        /// it. The queue outlives a session, so commands queued while disconnected are sent in the
        /// next session.
        /// </summary>
        private ConcurrentQueue<string> OutputMessageQueue { get; set; }
        /// <summary>
        /// Filled only by ReceiveMessages and drained only by MonitorAndDelegate, one raw JSON line
        /// per entry.
        /// </summary>
        private ConcurrentQueue<string> InputMessageQueue { get; set; }
        /// <summary>
        /// Supplied by the caller of InitializePipes and cancelled by ConnectAndMonitorPipes when a
        /// loop ends; a cancelled source stays cancelled, so the next session needs a new one.
        /// </summary>
        private CancellationTokenSource CancellationTokenSource { get; set; }
        /// <summary>
        /// Gives each PipeMessage value its text name for code that needs the name as a string.
        /// </summary>
        public readonly Dictionary<PipeMessage, string> pipeMessagesMap = new Dictionary<PipeMessage, string>
        {
            {PipeMessage.UPDATE_CONFIG, "UPDATE_CONFIG"},
            {PipeMessage.NETWORK_RECONNECTED, "NETWORK_RECONNECTED"},
            {PipeMessage.OPEN_TERMS_AND_CONDITIONS, "OPEN_TERMS_AND_CONDITIONS"},
            {PipeMessage.SHOW_BLOCK_MESSAGE, "SHOW_BLOCK_MESSAGE"},
            {PipeMessage.CENTRIFUGO_DISCONNECTED, "CENTRIFUGO_DISCONNECTED"},
            {PipeMessage.CENTRIFUGO_CONNECTED, "CENTRIFUGO_CONNECTED"},
            {PipeMessage.USER_LOGON, "USER_LOGON"},
            {PipeMessage.CLOSE_GUI, "CLOSE_GUI"},
            {PipeMessage.CHECK_CENTRIFUGO, "CHECK_CENTRIFUGO"},
            {PipeMessage.HIGHWAY_REQUEST, "HIGHWAY_REQUEST"},
            {PipeMessage.HIGHWAY_RESPONSE, "HIGHWAY_RESPONSE"},
            {PipeMessage.NOTIFICATION, "NOTIFICATION"},
            {PipeMessage.CONNECT_NOTIFICATION, "CONNECT_NOTIFICATION"},
            {PipeMessage.STICKY_NOTIFICATION, "STICKY_NOTIFICATION"},
            {PipeMessage.UNDEFINED, "UNDEFINED"},
        };

        /// <summary>
        /// Only the queues are created here; both pipes stay null until InitializePipes, so
        /// IsConnected called earlier reaches its catch and returns false.
        /// </summary>
        public PipeClient()
        {
            OutputMessageQueue = new ConcurrentQueue<string>();
            InputMessageQueue = new ConcurrentQueue<string>();   
        }
        // Destructor
        ~PipeClient()
        {
            // The null-conditional calls let the finalizer run safely on an instance whose pipes
            // were never created.
            PipeFromServer?.Close();
            PipeToServer?.Close();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern uint WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool ProcessIdToSessionId(uint dwProcessId, out uint pSessionId);
        /// <summary>
        /// Compares the session of this process with the session attached to the physical console,
        /// so a process in a remote or disconnected session gets false. If ProcessIdToSessionId
        /// fails, the answer is true, so a failed lookup does not suppress the actions this check
        /// gates.
        /// </summary>
        private bool IsCurrentSessionActive()
        {
            uint activeSessionId = WTSGetActiveConsoleSessionId();
           
            uint processSessionId;
            if (ProcessIdToSessionId((uint)Process.GetCurrentProcess().Id, out processSessionId))
            {
                if (processSessionId == activeSessionId)
                {
                    return true;
                }
                else return false;
            }
            else
            {
                return true;
            }
        }

        private async Task ConnectAndMonitorPipes()
        {
            try {
                // Each connect waits up to 3000 ms. A timeout throws and lands in the catch below,
                // where it is logged only at Debug and thrown on, so InitializePipes returns false.
                Log.ForContext("Tag", logTag).Information("Attempting to connect to pipe server...");

                // Connect to the pipes
                await PipeToServer.ConnectAsync(3000);
                await PipeFromServer.ConnectAsync(3000);

                Log.ForContext("Tag", logTag).Information("Connected to pipe server.\n");
                // The loops start only after both connects succeed, run on the thread pool, and
                // share one token.
                Task sendTask = Task.Run(() => SendMessages(PipeToServer, CancellationTokenSource.Token));
                Task receiveTask = Task.Run(() => ReceiveMessages(PipeFromServer, CancellationTokenSource.Token));
                Task monitorAndDelegateTask = Task.Run(() => MonitorAndDelegate(CancellationTokenSource.Token));
                Log.ForContext("Tag", logTag).Information("Launched pipe tasks.");
                // The connected icon is shown as soon as both pipes are up, before any status
                // message comes from the server.
                Globals.TrayStatusAndMenu.ShowConnectedIcon(true);
                // Whichever loop returns first ends the session, for example ReceiveMessages at
                // end of stream; cancelling the token then breaks the other loops out of their
                // Delay calls, and WhenAll waits for them to finish.
                await Task.WhenAny(sendTask, receiveTask, monitorAndDelegateTask);
                CancellationTokenSource.Cancel();
                // Wait for all tasks to complete
                await Task.WhenAll(sendTask, receiveTask, monitorAndDelegateTask);

                Log.ForContext("Tag", logTag).Information("Exiting ConnectAndMonitorPipes.");

            }

            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug("Error: " + ex.Message);
                throw;
            }
        }
        /**
         * Initializes the pipes
         */
        public bool InitializePipes(CancellationTokenSource cts)
        {
            // Stored before the loops start, because each loop reads its token from this property
            // when launched.
            CancellationTokenSource = cts;
            try
            {
                Log.ForContext("Tag", logTag).Information("Connecting PipeToMimeTorServer to server");
                // Disposing the previous streams lets this method be called again after a session
                // ends, since each connect needs new stream objects.
                PipeToServer?.Dispose();
                PipeFromServer?.Dispose();
                PipeToServer = new NamedPipeClientStream(".", PipeNameToServer, PipeDirection.Out, PipeOptions.Asynchronous);
                PipeFromServer = new NamedPipeClientStream(".", PipeNameFromServer, PipeDirection.In, PipeOptions.Asynchronous);
                // Wait blocks the caller for the whole session, not just the connect, and returns
                // only after all three loops stop. A failed connect is rethrown inside an
                // AggregateException, caught below, and gives false.
                Task connectTaskHolder = ConnectAndMonitorPipes();
                connectTaskHolder.Wait();
                // True means a session connected and then ended normally; it does not mean the
                // pipes are still connected.
                return connectTaskHolder.Status == TaskStatus.RanToCompletion;
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information(ex.Message);
                return false;
            }
        }
        /**
         * Returns true only if both pipes connected to server.
         */
        public bool IsConnected()
        {
            try
            {
                // A half-open pair, with only one direction connected, counts as disconnected.
                if (PipeFromServer.IsConnected && PipeToServer.IsConnected)
                {
                    return true; 
                }
                else
                {
                    return false;
                }
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Information(ex.Message);
                
                return false;
            }
        }
        private void AddStringToOutputQueue(string msg)
        {
            this.OutputMessageQueue.Enqueue(msg);
        }
        /**
         * Method to continuously send messages to the provided pipe server. Cancellable.
         */
        
        private async Task SendMessages(NamedPipeClientStream pipeToServer, CancellationToken token)
        {
            try
            {
                // Disposing the writer when the loop ends also disposes the pipe stream it wraps.
                using (StreamWriter sw = new StreamWriter(pipeToServer))
                {
                    // Each line is pushed to the pipe at once instead of waiting in the writer's
                    // buffer.
                    sw.AutoFlush = true;

                    while (!token.IsCancellationRequested)
                    {
                        // One message is sent per 10 ms pass, so a burst of 50 queued commands
                        // takes about half a second to drain.
                        if (OutputMessageQueue.TryDequeue(out var msg))
                        {
                            bool sentSuccessfully = false;
                            // A failed write retries the same message, so order is kept and
                            // nothing is lost. This inner loop does not check the token, and if
                            // ConnectAsync throws, the exception ends the task through the general
                            // catch below.
                            do
                            {
                                try
                                {
                                    await sw.WriteLineAsync(msg);
                                    sentSuccessfully = true;
                                }
                                catch (IOException ex)
                                {
                                    Log.ForContext("Tag", logTag).Information(ex.Message);
                                    Log.ForContext("Tag", logTag).Information("Trying to reconnect.");
                                    await pipeToServer.ConnectAsync(1000);
                                }
                            } while (!sentSuccessfully);
                        }

                        // Cancellation normally ends this loop here, because Delay with a
                        // cancelled token throws OperationCanceledException.
                        await Task.Delay(10, token);
                    }
                }
            }
            catch (OperationCanceledException)
            {
                Log.ForContext("Tag", logTag).Information("SendMessages task was canceled.");
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug($"SendMessages encountered an error: {ex.Message}");
            }
        }
        /**
         * Method to continuously receive messages from the provided pipe server. Cancellable.
         */
        private async Task ReceiveMessages(NamedPipeClientStream pipeFromServer, CancellationToken token)
        {
            try
            {
                // Both pipes were connected before this task started, so this guard only trips if
                // the server has already dropped the pipe; returning then ends the session.
                if (!pipeFromServer.IsConnected)
                {
                    Log.ForContext("Tag", logTag).Information("Pipe is not connected.");
                    return;
                }

                // Disposing the reader also disposes the pipe stream it wraps.
                using (StreamReader sr = new StreamReader(pipeFromServer))
                {
                    // One delay for the whole session completes only when the token is cancelled.
                    Task cancellationTask = Task.Delay(Timeout.Infinite, token);
                    while (!token.IsCancellationRequested && pipeFromServer.IsConnected)
                    {
                        try
                        {
                            // ReadLineAsync takes no token here, so the read is raced against
                            // the delay above. On cancellation the pending read is abandoned.
                            Task<string> readLineTask = sr.ReadLineAsync();

                            if (await Task.WhenAny(readLineTask, cancellationTask) == cancellationTask)
                            {
                                Log.ForContext("Tag", logTag).Information("ReceiveMessages task was canceled.");
                                return;
                            }

                            // The read has already finished here, so this await only yields the
                            // line or rethrows the read's exception.
                            string? line = await readLineTask;

                            // Null means the server closed its end; returning makes WhenAny in
                            // ConnectAndMonitorPipes cancel the other loops.
                            if (line == null)
                            {
                                Log.ForContext("Tag", logTag).Information($"End of stream reached. Exiting loop.");
                                return;
                            }

                            Log.ForContext("Tag", logTag).Information($"Received message: {line}");
                            // Lines are queued raw and parsed on the MonitorAndDelegate task, so
                            // handling a message never holds up the next read.
                            InputMessageQueue.Enqueue(line);
                        }
                        catch (IOException ex)
                        {
                            Log.ForContext("Tag", logTag).Debug("Pipe closed or IO error. Exiting loop.");
                            return; // Exit the loop and return from the method
                        }
                        catch (TaskCanceledException ex)
                        {
                            Log.ForContext("Tag", logTag).Debug("ReceiveMessages task was canceled.");
                            return; // Exit the loop and return from the method
                        }
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // These outer handlers write to the console rather than the Serilog log.
                Console.WriteLine("ReceiveMessages task was canceled.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"ReceiveMessages encountered an error: {ex.Message}");
            }
        }

        /**
         * Take elements from input queue and determine what action to take
         */
        private async Task MonitorAndDelegate(CancellationToken token)
        {
            try
            {
                while (!token.IsCancellationRequested)
                {
                    // Messages are handled one per 10 ms pass, in arrival order.
                    if (InputMessageQueue.TryDequeue(out var msg))
                    {
                        /* handle msg */
                        PipeData? pipeData = JsonConvert.DeserializeObject<PipeData>(msg);
                        // Each line must hold a JSON PipeData object. Malformed JSON, or a literal
                        // null that leaves pipeData null, throws into the general catch, which
                        // ends this task and, through WhenAny, the whole session.
                        OnPipeDataReceived(new PipeDataEventArgs(pipeData.message, pipeData.clientId, pipeData.modifier1, pipeData.modifier2, pipeData.modifier3));
                        
                        // Toasts and the browser prompt appear only in the console session; the
                        // state handling further down runs in any session.
                        if(IsCurrentSessionActive())
                        {
                            if (pipeData.message == PipeMessage.NOTIFICATION)
                            {
                                // modifier1 carries the toast body; the sticky variant below
                                // differs only in passing true as the last argument.
                                Globals.TrayStatusAndMenu.ShowToast("Notification", pipeData.modifier1, false);
                            }
                            else if(pipeData.message == PipeMessage.STICKY_NOTIFICATION)
                            {
                                Globals.TrayStatusAndMenu.ShowToast("Notification", pipeData.modifier1, true);
                            }
                            else if (pipeData.message == PipeMessage.OPEN_TERMS_AND_CONDITIONS)
                            {
                                // All three modifiers are passed through unchanged; what they mean
                                // is up to LaunchBrowserPrompt.
                                Globals.TrayStatusAndMenu.LaunchBrowserPrompt(pipeData.modifier1, pipeData.modifier2, pipeData.modifier3);
                                Log.ForContext("Tag", logTag).Information("Launching Browser...");
                            }
                        }
                        else
                        {
                            Log.ForContext("Tag", logTag).Information("Not showing toast because session is not active");
                        }
                        
                        // UpdateConfig runs on this task and can repeat until the config is on
                        // disk, so no other message is handled meanwhile. The restart that follows
                        // happens whatever UpdateConfig did, including when it skipped the update
                        // for an inactive session.
                        if (pipeData.message == PipeMessage.UPDATE_CONFIG)
                        {
                            UpdateConfig();
                            Log.ForContext("Tag", logTag).Information("Received UPDATE_CONFIG command - restarting.");
                            MimeTorContext.RestartMimeTor();
                        }
                        else if(pipeData.message == PipeMessage.CENTRIFUGO_CONNECTED)
                        {
                            Globals.TrayStatusAndMenu.ShowConnectedIcon(true);
                        }
                        else if(pipeData.message == PipeMessage.CENTRIFUGO_DISCONNECTED)
                        {   
                            Globals.TrayStatusAndMenu.ShowConnectedIcon(false);
                        }
                        else if(pipeData.message == PipeMessage.SHOW_BLOCK_MESSAGE)
                        {
                            // modifier1 holds the executable name. The toast shows that file's
                            // product name when its path can be found, and the plain name
                            // otherwise.
                            var exeName = pipeData.modifier1;
                            var processName = GetApplicationNameFromProcess(exeName);
                            Globals.TrayStatusAndMenu.ShowToast("Access Restricted", $"MimeTor has been configured to block internet traffic for {processName}. If you feel this behavior is incorrect, please contact {Properties.Settings.Default.CONTACT_SUPPORT_NAME} support.", false);
                        }
                        else if (pipeData.message == PipeMessage.USER_LOGON)
                        {
                            Log.ForContext("Tag", logTag).Information("Ready to check for updates.");
                            // This message is handled outside the session check above, so it
                            // repeats that check before looking for an update.
                            if (IsCurrentSessionActive())
                            {
                                Globals.MimeTorUpdater.CheckForUpdate();
                            }   
                        }
                        else if(pipeData.message == PipeMessage.NETWORK_RECONNECTED)
                        {
                            // DNS for the proxy host is refreshed first; the config is fetched
                            // only if IsConfigUptodate is false.
                            CheckDns();
                            if (Globals.IsConfigUptodate == false)
                            {
                                UpdateConfig();
                            }
                        }
                        else if (pipeData.message == PipeMessage.CLOSE_GUI)
                        {
                            Globals.TrayStatusAndMenu.ClearNotifications();
                        }
                    }
                    
                    await Task.Delay(10, token); // need some delay (or force cpu to another thread so other threads can run)
                }
            }
            catch (OperationCanceledException)
            {
                Log.ForContext("Tag", logTag).Information("MonitorAndDelegate task was canceled.");
            }
            catch (Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug($"MonitorAndDelegate encountered an error: {ex.Message}");
            }
        }
        /**
         * Internal to the pipe manager, one of these functions must be used to add messages to the output queue.
         */
        public void AddCommandToOutputQueue(PipeMessage message)
        {
            // Every string field is set to an empty string, so the JSON carries "" for each field
            // instead of null.
            PipeData pipeData = new PipeData();
            pipeData.message = message;
            pipeData.clientId = "";
            pipeData.modifier1 = "";
            pipeData.modifier2 = "";
            pipeData.modifier3 = "";
            // The command is only queued here; SendMessages writes it during a running session,
            // and commands queued with no session wait for the next one.
            string jsonString = JsonConvert.SerializeObject(pipeData);
            AddStringToOutputQueue(jsonString);
        }

        private void UpdateConfig()
        {
            // Blocks the calling thread. Each pass reads the current config bytes, asks the server
            // for a new config using the License value under REG_PATH, and compares the two, then
            // sleeps one second. Passes repeat until checkConfigOnDisc returns true.
            if (IsCurrentSessionActive())
            {
                ConfigUpdater mlUpdater = new ConfigUpdater();
                do
                {
                    try
                    {
                        byte[] currentConfigFile = mlUpdater.getConfigDataFromDisc();
                        using RegistryKey mlRootKey = Registry.LocalMachine.OpenSubKey(Properties.Settings.Default.REG_PATH, true);
                        // If the key does not exist, OpenSubKey returns null and this line throws;
                        // the catch shows an error toast and the loop tries again after the sleep.
                        String license = (string)mlRootKey.GetValue("License");
                        string msg = "";

                        // If the server call returns false, no toast is shown and IsConfigUptodate
                        // is left as it was.
                        if (mlUpdater.getConfigFromServer(license, ref msg))
                        {
                            // check to see if we need to restart (has the file changed?)
                            byte[] newConfigFile = mlUpdater.getConfigDataFromDisc();
                            // A byte difference means a new config arrived: the log level is
                            // reapplied from it, the change is reported back, and the application
                            // restarts.
                            if (FileEquals(currentConfigFile, newConfigFile) == false)
                            {
                                Globals.IsConfigUptodate = true;
                                if (mlUpdater.GetIsLoggingEnabled())
                                    LoggingConfiguration.LevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Debug;
                                else
                                    LoggingConfiguration.LevelSwitch.MinimumLevel = Serilog.Events.LogEventLevel.Information;

                                Log.ForContext("Tag", logTag).Information("Device configuration Updated Successfully");
                                mlUpdater.postConfigChanged(license);
                                Globals.TrayStatusAndMenu.ShowToast("Update check complete", "Device configuration updated successfully");
                                MimeTorContext.RestartMimeTor();
                            }
                            else
                            {
                                Globals.IsConfigUptodate = true;
                                Globals.TrayStatusAndMenu.ShowToast("Update check complete", "Device configuration is up to date");
                                Log.ForContext("Tag", logTag).Information("Device configuration is up to date");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Each failed pass shows a toast, so a lasting error gives one toast about
                        // every second until the disk check passes.
                        Globals.TrayStatusAndMenu.ShowToast("Notification", "Error in updating config file. " + ex.Message);
                    }
                    Thread.Sleep(1000); // give some time for the backend to close/start
                }
                while (mlUpdater.checkConfigOnDisc() == false);

                Log.ForContext("Tag", logTag).Information("Ready to restart service");

            }
            else
            {
                Log.ForContext("Tag", logTag).Information("Not updating config because session is not active");
            }
        }

        private void CheckDns()
        {
            try
            {
                var iniParser = new FileIniDataParser();
                // The proxy value is decrypted and split on ':', and only the part before the
                // first colon is used, so "host:8080" gives "host". A missing file, section or key
                // ends in the catch with a Debug log.
                var configData = iniParser.ReadFile(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\MimeTor\\config.ini");
                var proxySplit = EncryptionManager.decrypt(configData["Settings"]["proxy"]).Split(':');

                DNSTTLManager mlDns = new DNSTTLManager(proxySplit[0]);
                mlDns.DoCheckDNS();
            }
            catch(Exception ex){
                Log.ForContext("Tag", logTag).Debug(ex.Message);
            }
        }

        private string GetApplicationNameFromProcess(string exeName)
        {
            try
            {
                // Find the executable path from the process name
                string exePath = FindExecutablePath(exeName);

                // There are three outcomes: the executable's product name, "Unknown Application"
                // when ProductName is null, or the given name itself when no path is found or a
                // lookup throws.
                if (!string.IsNullOrEmpty(exePath))
                {
                    // Get the product name from the version info of the executable
                    var versionInfo = FileVersionInfo.GetVersionInfo(exePath);
                    return versionInfo.ProductName ?? "Unknown Application";
                }

                return exeName;
            }
            catch(Exception ex)
            {
                Log.ForContext("Tag", logTag).Debug(ex.Message);
                return exeName;
            }
        }

        /// <summary>
        /// Returns true if file1 and file2 match.
        /// </summary>
        private static bool FileEquals(byte[] file1, byte[] file2)
        {
            // Arrays of different length return false without a scan; arrays of equal length are
            // scanned up to the first byte that differs.
            if (file1.Length == file2.Length)
            {
                for (int i = 0; i < file1.Length; i++)
                {
                    if (file1[i] != file2[i])
                        return false;
                }

                return true;
            }

            return false;
        }

        protected virtual void OnPipeDataReceived(PipeDataEventArgs e)
        {
            // Virtual, so a subclass can intercept every message; it runs on the
            // MonitorAndDelegate task, and with no subscribers nothing is raised.
            PipeDataReceived?.Invoke(this, e);
        }
    }

    /// <summary>
    /// Carries the fields of one PipeData, read-only, to PipeDataReceived subscribers.
    /// </summary>
    public class PipeDataEventArgs : EventArgs
    {
        public PipeMessage Message { get; }
        public string ClientId { get; }
        public string Modifier1 { get; }
        public string Modifier2 { get; }
        public string Modifier3 { get; }

        public PipeDataEventArgs(PipeMessage message, string clientId, string modifier1, string modifier2, string modifier3)
        {
            Message = message;
            ClientId = clientId;
            Modifier1 = modifier1;
            Modifier2 = modifier2;
            Modifier3 = modifier3;
        }
    }

    /// <summary>
    /// The JSON shape of each line on both pipes; JsonConvert maps these lowercase property names
    /// to and from the JSON keys in both directions.
    /// </summary>
    public class PipeData
    {
        public PipeMessage message { get; set; }
        public string clientId { get; set; }
        public string modifier1 { get; set; }
        public string modifier2 { get; set; }
        public string modifier3 { get; set; }
    }
}
