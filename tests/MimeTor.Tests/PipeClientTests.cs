/*
 * Exercises PipeClient through the shared FilterService fixture. The service sends messages
 * through its command line, and the client connected in the fixture hands them on. Next then takes
 * the message each test waits for from the shared queue, discarding other kinds. All tests share
 * one service, one client and one tray. A test that ends the session therefore relaunches the
 * client, and one that restarts the service waits for a message to get through. Private members
 * are reached by reflection.
 */
using System.Diagnostics;
using System.Reflection;
using IniParser;
using Xunit;

namespace MimeTor.Tests
{
    /// <summary>
    /// One FilterService serves every test in the class: created before the first and disposed
    /// after the last.
    /// </summary>
    public class PipeClientTests : IClassFixture<FilterService>
    {
        private readonly FilterService _service;

        public PipeClientTests(FilterService service)
        {
            _service = service;
        }

        private static int TrayIconWidth()
        {
            // The private trayIcon field is read by reflection from the shared tray. The two icons
            // are told apart by width.
            var trayIcon = (NotifyIcon)typeof(TrayStatusAndMenu).GetField("trayIcon", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Globals.TrayStatusAndMenu);
            return trayIcon.Icon.Width;
        }

        [Fact]
        public void BothPipesConnectAndTheServiceAnswersTheConnectedState()
        {
            FilterService.Send("CENTRIFUGO_CONNECTED");

            // Next throws TimeoutException after 10 s if the message never arrives, which fails
            // the test.
            _service.Next(PipeMessage.CENTRIFUGO_CONNECTED);
            // The service log shows a message received from the client, so the pipe toward the
            // service works as well as the one from it.
            Assert.Contains("received: {\"message\":8,", File.ReadAllText(FilterService.LogPath));
            Assert.True(Globals.pipeClient.IsConnected());
        }

        [Fact]
        public void TheTrayIconSwapsWithTheServicesState()
        {
            FilterService.Send("CENTRIFUGO_DISCONNECTED");
            _service.Next(PipeMessage.CENTRIFUGO_DISCONNECTED);
            // Gives the tray time to swap its icon after the message is handed on.
            Thread.Sleep(200);
            int disconnectedWidth = TrayIconWidth();
            FilterService.Send("CENTRIFUGO_CONNECTED");
            _service.Next(PipeMessage.CENTRIFUGO_CONNECTED);
            Thread.Sleep(200);

            Assert.Equal(Properties.Resources._mimetor_canadian_outline.Width, disconnectedWidth);
            Assert.Equal(Properties.Resources._mimetor_canadian.Width, TrayIconWidth());
            // The two icons' widths must differ, or the width checks above could not tell them
            // apart.
            Assert.NotEqual(disconnectedWidth, TrayIconWidth());
        }

        [Fact]
        public void NoticesAndTheBrowserPromptCarryTheirModifiers()
        {
            FilterService.Send("NOTIFICATION", "Hello");
            // Sent in this order because Next discards messages of other kinds: the notice is
            // taken first and the prompt after it.
            FilterService.Send("OPEN_TERMS_AND_CONDITIONS", "Terms", "Please accept", "https://localhost/terms");

            var notice = _service.Next(PipeMessage.NOTIFICATION);
            var prompt = _service.Next(PipeMessage.OPEN_TERMS_AND_CONDITIONS);
            Assert.Equal("Hello", notice.Modifier1);
            Assert.Equal(("Terms", "Please accept", "https://localhost/terms"), (prompt.Modifier1, prompt.Modifier2, prompt.Modifier3));
        }

        [Fact]
        public void TheBlockMessageNamesTheProductOfARunningProgramOrElseItsExecutable()
        {
            var getName = typeof(PipeClient).GetMethod("GetApplicationNameFromProcess", BindingFlags.NonPublic | BindingFlags.Instance);
            // The test host's own process is running, so its name must map to a product name
            // different from the file name. A name with no running process comes back unchanged.
            string running = Process.GetCurrentProcess().ProcessName + ".exe";
            string product = (string)getName.Invoke(Globals.pipeClient, new object[] { running });

            Assert.False(string.IsNullOrEmpty(product));
            Assert.NotEqual(running, product);
            Assert.Equal("notrunning.exe", getName.Invoke(Globals.pipeClient, new object[] { "notrunning.exe" }));
        }

        [Fact]
        public void UpdateConfigPullsTheConfigAndRestartsTheService()
        {
            using (var server = new ManagementServer())
            {
                ManagementServer.Activate().Dispose();
                Globals.ISREADY = true;
                // The pid is recorded so the restart can be seen as a new pid.
                int pid = FilterService.ServicePid();

                FilterService.Send("UPDATE_CONFIG");
                _service.Next(PipeMessage.UPDATE_CONFIG);
                // Polls up to 100 × 200 ms = 20 s. The pid file may be missing while the service
                // restarts, so its absence counts as not yet done.
                for (int wait = 0; wait < 100 && (!File.Exists(Path.Combine(Path.GetTempPath(), "mimetor-service.pid")) || FilterService.ServicePid() == pid); wait++)
                    Thread.Sleep(200);

                var config = new FileIniDataParser().ReadFile(ManagementServer.ConfigPath);
                Assert.Equal("filteruser:secret", EncryptionManager.decrypt(config["Settings"]["credentials"]));
                Assert.NotEqual(pid, FilterService.ServicePid());
                // The handler restarts the service once more when its loop ends, and only then does
                // the client reconnect: the server and config.ini stay until a message gets through.
                FilterService.Send("CLOSE_GUI");
                _service.Next(PipeMessage.CLOSE_GUI);
            }
        }

        [Fact]
        public void EndingTheSessionEndsThePipeThread()
        {
            FilterService.Send("CENTRIFUGO_CONNECTED");
            _service.Next(PipeMessage.CENTRIFUGO_CONNECTED);

            // The session is ended and relaunched before asserting, so a failed assertion cannot
            // leave the other tests without a client.
            bool ended = _service.EndSession();
            _service.LaunchPipeClient();
            Assert.True(ended);
        }

        [Fact]
        public void TheFinalizerOfAClientThatNeverConnectedDoesNotThrow()
        {
            // The runtime runs it when the client is collected, and an exception there ends the
            // program (the test host only swallows it).
            var finalize = typeof(PipeClient).GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance);

            // A client made only here has never connected, and its finalizer is invoked directly
            // rather than waiting for collection.
            finalize.Invoke(new PipeClient(), null);
        }

        [Fact]
        public void AMalformedLineEndsTheSessionAndTheClientReconnects()
        {
            // Counts connection lines in the service log; each reconnect adds one.
            Func<int> connections = () => File.ReadAllLines(FilterService.LogPath).Count(l => l.EndsWith("client connected to PipeFromMimeTorServer"));
            int before = connections();
            FilterService.Send("--raw", "this is not JSON");
            // Allows 3 s for the malformed line to end the session and for the client to
            // reconnect.
            Thread.Sleep(3000);
            // CLOSE_GUI arriving shows that the new connection delivers messages.
            FilterService.Send("CLOSE_GUI");

            _service.Next(PipeMessage.CLOSE_GUI);
            Assert.True(connections() > before);
        }
    }
}
