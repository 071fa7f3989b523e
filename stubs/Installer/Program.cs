// Stand-in for MimeTor's Windows installer, as MimeTorUpdater downloads and starts it (under Mono
// a managed .exe runs as it is). The management server stand-in appends "MIMETOR-VERSION:<version>"
// to this file when it serves it. Like a finished upgrade, it closes the running tray client,
// then leaves the new DisplayVersion and Upgrading "Done" in the registry.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Win32;

static class Installer
{
    const string Marker = "MIMETOR-VERSION:";

    static int Main()
    {
        string self = File.ReadAllText(typeof(Installer).Assembly.Location, Encoding.ASCII);
        int at = self.LastIndexOf(Marker, StringComparison.Ordinal);
        if (at < 0)
        {
            Console.Error.WriteLine("No version appended to the installer");
            return 1;
        }
        string version = self.Substring(at + Marker.Length).Trim();

        // Under Mono the client runs as "mono MimeTor.exe", so it is found by its command line.
        foreach (string folder in Directory.GetDirectories("/proc").Where(d => Path.GetFileName(d).All(char.IsDigit)))
        {
            try
            {
                if (File.ReadAllText(Path.Combine(folder, "cmdline")).Split('\0').Any(arg => Path.GetFileName(arg) == "MimeTor.exe"))
                {
                    var client = Process.GetProcessById(int.Parse(Path.GetFileName(folder)));
                    client.Kill();
                    client.WaitForExit();
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ArgumentException || ex is UnauthorizedAccessException)
            {
                // The process ended meanwhile.
            }
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\MimeTor"))
        {
            key.SetValue("DisplayVersion", version);
            key.SetValue("Upgrading", "Done");
        }
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\MimeTor"))
            key.SetValue("DisplayVersion", version);
        Console.WriteLine("MimeTor " + version + " installed");
        return 0;
    }
}
