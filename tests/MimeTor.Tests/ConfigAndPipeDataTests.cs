/*
 * Checks two kinds of data the tray reads from outside. One is config.ini values written encrypted
 * by the setup script, which EncryptionManager.decrypt must turn back into plain text. The other
 * is a JSON pipe line, which Newtonsoft.Json must map onto PipeData, with its numeric message
 * field read as a PipeMessage.
 */
using System.Diagnostics;
using IniParser;
using Newtonsoft.Json;
using Xunit;

namespace MimeTor.Tests
{
    public class ConfigAndPipeDataTests
    {
        [Fact]
        public void DecryptReadsWhatTheInstallerStandInWrote()
        {
            // A new folder for each run, so a share left by an earlier run cannot make the
            // assertions pass.
            string share = Path.Combine(Path.GetTempPath(), "mimetor-share-" + Guid.NewGuid());
            var setup = new ProcessStartInfo("python3", $"\"{Path.Combine(Repository.Root, "stubs", "setup.py")}\" --share \"{share}\" --proxy proxy.example:3128")
            {
                UseShellExecute = false
            };
            // Only the child process gets this variable, so the script's registry writes land
            // under the share while the test's own registry view is unchanged.
            setup.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(share, "registry");
            using (var process = Process.Start(setup))
            {
                process.WaitForExit();
                // A nonzero exit means the script failed, and the config.ini read below would be
                // missing or stale.
                Assert.Equal(0, process.ExitCode);
            }

            var config = new FileIniDataParser().ReadFile(Path.Combine(share, "mimetor", "config.ini"));
            Assert.Equal("proxy.example:3128", EncryptionManager.decrypt(config["Settings"]["proxy"]));
            // enable-logging is not passed on the command line, so this checks the value the
            // script writes on its own.
            Assert.Equal("true", EncryptionManager.decrypt(config["Settings"]["enable-logging"]));
        }

        [Fact]
        public void APipeDataLineDeserialisesToItsPipeMessage()
        {
            // The integer 13 must come out as PipeMessage.STICKY_NOTIFICATION, as the first
            // assertion requires.
            var pipeData = JsonConvert.DeserializeObject<PipeData>("{\"message\": 13, \"clientId\": \"\", \"modifier1\": \"Stay safe\", \"modifier2\": \"\", \"modifier3\": \"\"}");

            Assert.Equal(PipeMessage.STICKY_NOTIFICATION, pipeData.message);
            Assert.Equal("Stay safe", pipeData.modifier1);
        }
    }
}
