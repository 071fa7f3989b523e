/*
 * Checks the filter service watchdog, the restart and the pipe client, using FilterService.Sc
 * commands; each test starts the service first, and Dispose turns the watchdog flag back on and
 * stops the service.
 */
using Xunit;

namespace MimeTor.Tests
{
    public class WatchdogTests : IDisposable
    {
        public WatchdogTests()
        {
            FilterService.Sc("start");
        }

        public void Dispose()
        {
            Globals.WATCHDOG_ENABLED = true;
            FilterService.Sc("stop");
        }

        [Fact]
        public void PatrolStartsTheServiceStoppedByHand()
        {
            FilterService.Sc("stop");
            Globals.WATCHDOG_ENABLED = true;

            new Watchdog().Patrol();

            Assert.Contains("RUNNING", FilterService.Sc("query"));
        }

        [Fact]
        public void PatrolLeavesTheServiceAloneWhileTheWatchdogIsDisabled()
        {
            FilterService.Sc("stop");
            Globals.WATCHDOG_ENABLED = false;

            new Watchdog().Patrol();

            Assert.Contains("STOPPED", FilterService.Sc("query"));
        }

        [Fact]
        public void RestartMimeTorStopsTheServiceAndStartsItAgain()
        {
            // The pid is recorded first, so a real restart shows as a new pid and not only as
            // RUNNING.
            int pid = FilterService.ServicePid();
            Globals.ISREADY = true;

            // ISREADY is set beforehand, so the final assert shows the restart leaves both flags
            // true.
            MimeTorContext.RestartMimeTor();

            Assert.Contains("RUNNING", FilterService.Sc("query"));
            Assert.NotEqual(pid, FilterService.ServicePid());
            Assert.True(Globals.ISREADY && Globals.WATCHDOG_ENABLED);
        }

        [Fact]
        public void WithNoServiceListeningThePipeClientStaysDisconnected()
        {
            FilterService.Sc("stop");
            // With the service stopped, InitializePipes must return without a connection.
            var client = new PipeClient();

            client.InitializePipes(new CancellationTokenSource());

            Assert.False(client.IsConnected());
        }
    }
}
