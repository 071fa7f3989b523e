/*
 * Opens the MimeTor log in the Tailviewer application, installing Tailviewer first when it is not
 * found. Constructing LogViewer does all the work. It searches the machine's Uninstall registry
 * entries, in the 64-bit and 32-bit views, for one whose DisplayName and DisplayVersion equal
 * appName and appVersion. If one is found, Tailviewer is launched. Otherwise, once the user
 * confirms, the installer is downloaded to the temp folder, run silently, and the registry is
 * checked again before launching. Launching takes the install directory from the UninstallString,
 * writes a default Tailviewer settings file pointing at logFilePath if none exists, and then
 * starts Tailviewer.exe.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Collections.Generic;
using System.Xml.Linq;

namespace MimeTor
{
	/// <summary>
	/// The class exposes only its constructor, so creating an instance is what triggers the check,
	/// install and launch sequence.
	/// </summary>
	public class LogViewer
	{
		/// <summary>
		/// Uninstall entries of 32-bit installers on 64-bit Windows live under WOW6432Node, so both
		/// this key and registryKey32 are searched.
		/// </summary>
		private const string registryKey64 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
		private const string registryKey32 = "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
		/// <summary>
		/// Must equal the installer's DisplayVersion exactly, because an installed Tailviewer of
		/// any other version counts as missing and causes a download.
		/// </summary>
		private const string appVersion = "0.9.6.2";
		private const string downloadUrl = "https://downloads.example/deps/Tailviewer-setup-0.9.6.2.exe";
		private const string appName = "Tailviewer";
		private const string appExeName = "Tailviewer.exe";
		private const string logFilePath = @"C:\Programdata\MimeTor\Mimetor.log";
		/// <summary>
		/// Computed per instance under the user's temp directory, and the download uses
		/// FileMode.Create, so a previous copy of the installer is overwritten.
		/// </summary>
		private string destinationPath = Path.Combine(Path.GetTempPath(), "Tailviewer-setup-" + appVersion + ".exe");

		/// <summary>
		/// DownloadAndInstall and RunTailviewer are async void, so the constructor returns as soon
		/// as their first await yields and the caller cannot await the download, install or launch.
		/// </summary>
		public LogViewer()
		{
			if (IsTailViewerInstalled())
			{
				LaunchTailViewerIfPossible();
			}
			else
			{
				// Cancel leaves the constructor with nothing downloaded or launched.
				var result = MessageBox.Show("Tailviewer will be downloaded and installed."
					, "Download Confirmation", MessageBoxButtons.OKCancel, MessageBoxIcon.Information);

				if (result == DialogResult.OK)
				{
					// User clicked OK, proceed with the download
					DownloadAndInstall();
				}
			}
		}

		/// <summary>
		/// Either key may be null when absent; IsApplicationInRegistry treats that as not found,
		/// and the using declaration disposes both at the end of the method.
		/// </summary>
		private bool IsTailViewerInstalled()
		{
			using RegistryKey? key64 = Registry.LocalMachine.OpenSubKey(registryKey64), key32 = Registry.LocalMachine.OpenSubKey(registryKey32);
			return IsApplicationInRegistry(key64) || IsApplicationInRegistry(key32);
		}

		/// <summary>
		/// GetValue returns null for a missing value and "as string" yields null for a non-string
		/// value, so such entries simply fail the comparison instead of throwing.
		/// </summary>
		private bool IsApplicationInRegistry(RegistryKey? registryKey)
		{
			if (registryKey == null)
			{
				return false;
			}

			foreach (string subkeyName in registryKey.GetSubKeyNames())
			{
				using (RegistryKey? subkey = registryKey.OpenSubKey(subkeyName))
				{
					// Check if the DisplayName indicates that it is TailViewer
					if (subkey?.GetValue("DisplayName") as string == appName &&
						subkey?.GetValue("DisplayVersion") as string == appVersion)
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Exceptions from the download, including the final "all attempted URLs" failure, and from
		/// the install are caught here and shown to the user, since an async void method has no
		/// caller that could observe them.
		/// </summary>
		private async void DownloadAndInstall()
		{
			try
			{
				await DownloadFileWithProgressAsync(downloadUrl, destinationPath);
				await InstallTailViewer(destinationPath);
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// If the installer file is missing, the method returns without starting anything and
		/// without any message.
		/// </summary>
		private async Task InstallTailViewer(string downloadedFilePath)
		{
			if (File.Exists(downloadedFilePath))
			{
				using Process installProcess = new()
				{
					StartInfo = {
							FileName = downloadedFilePath,
							Arguments = "silentinstall",
							UseShellExecute = true,
							CreateNoWindow = true
						}
				};

				// The argument "silentinstall" is passed verbatim to the installer, and
				// UseShellExecute lets the shell start the executable directly.
				installProcess.Start();

				// The registry is rechecked only after the installer exits, so that its Uninstall
				// entry has been written by then; if the check still fails, nothing is launched
				// and no message appears.
				await installProcess.WaitForExitAsync();

				if (IsTailViewerInstalled() == true)
				{
					LaunchTailViewerIfPossible();
				}
			}
		}

		/// <summary>
		/// Unlike IsApplicationInRegistry, this matches by substring on DisplayName and ignores the
		/// version. It returns the result for the first matching entry with a non-empty
		/// UninstallString, searching the 64-bit view first; for example "Tailviewer" matches a
		/// DisplayName "Tailviewer (x64)". Entries whose UninstallString is empty are skipped and
		/// the search continues.
		/// </summary>
		private string? GetInstallPathFromUninstallString(string displayName)
		{
			string[] registryKeys = new string[]
			{
					registryKey64, registryKey32
			};

			foreach (var registryKeyPath in registryKeys)
			{
				using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(registryKeyPath))
				{
					if (key == null) continue;

					foreach (string subkeyName in key.GetSubKeyNames())
					{
						using (RegistryKey? subkey = key.OpenSubKey(subkeyName))
						{
							if (subkey == null) continue;

							string? displayNameValue = subkey.GetValue("DisplayName") as string;

							if (displayNameValue != null && displayNameValue.Contains(displayName))
							{
								string? uninstallString = subkey.GetValue("UninstallString") as string;

								if (!string.IsNullOrEmpty(uninstallString))
								{
									return ExtractInstallPathFromUninstallString(uninstallString);
								}
							}
						}
					}
				}
			}

			return null;
		}

		private string? ExtractInstallPathFromUninstallString(string uninstallString)
		{
			try
			{
				// Assuming uninstall string is in the format: "C:\Program Files\Your App\uninstall.exe"
				if (uninstallString.Contains("\""))
				{
					int startIndex = uninstallString.IndexOf('"');
					int endIndex = uninstallString.LastIndexOf('"');

					// With a single quote, startIndex equals endIndex, so this test fails and null
					// is returned.
					if (startIndex != -1 && endIndex != -1 && endIndex > startIndex)
					{
						string? filePath = uninstallString[(startIndex + 1)..endIndex];
						string? directoryPath = Path.GetDirectoryName(filePath);

						return directoryPath;
					}
				}
			}
			catch (Exception ex)
			{
				// After the message, null is returned, and LaunchTailViewerIfPossible then also
				// reports that the install path could not be found.
				MessageBox.Show("Error extracting install path: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}

			return null;
		}

		/// <summary>
		/// The settings file is prepared before Tailviewer starts so that it opens on logFilePath.
		/// An existing settings file is left unchanged and keeps whatever data sources it already
		/// holds.
		/// </summary>
		private void LaunchTailViewerIfPossible()
		{
			string? tailviewInstallPath = GetInstallPathFromUninstallString(appName);

			if (!string.IsNullOrEmpty(tailviewInstallPath))
			{
				string xmlFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tailviewer\\settings.xml");

				// Tailviewer is still started after this message, only without the prepared
				// source.
				if(EnsureXmlFileExists(xmlFilePath) == false)
					MessageBox.Show("Cannot set source path for Tailviewer.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				
				RunTailviewer(tailviewInstallPath);
			}
			else
				MessageBox.Show("Could not find the installation path of Tailviewer.", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
		}

		/// <summary>
		/// Both output streams are redirected and read to the end before WaitForExitAsync. Each
		/// read completes only when Tailviewer closes that stream, normally when it exits, so any
		/// output or error messages appear after Tailviewer has closed. Exceptions are caught here
		/// because nothing awaits this async void method.
		/// </summary>
		private async void RunTailviewer(string installPath)
		{
			try
			{
				// Check if Tailviewer.exe exists in installPath
				string tailviewerExe = Path.Combine(installPath, appExeName);
				if (File.Exists(tailviewerExe))
				{
					using var tailviewerProcess = new Process();
					tailviewerProcess.StartInfo.FileName = tailviewerExe;
					tailviewerProcess.StartInfo.UseShellExecute = false;
					tailviewerProcess.StartInfo.RedirectStandardOutput = true;
					tailviewerProcess.StartInfo.RedirectStandardError = true;
					tailviewerProcess.StartInfo.CreateNoWindow = true;

					tailviewerProcess.Start();
					string output = await tailviewerProcess.StandardOutput.ReadToEndAsync();
					string error = await tailviewerProcess.StandardError.ReadToEndAsync();
					await tailviewerProcess.WaitForExitAsync();

					// Handle the output if needed
					if (!string.IsNullOrEmpty(output))
					{
						MessageBox.Show("Output: " + output);
					}

					// Handle errors if any
					if (!string.IsNullOrEmpty(error))
					{
						MessageBox.Show("Error: " + error, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
						return;
					}
				}
				else
				{
					MessageBox.Show("Tailviewer.exe not found in " + installPath, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show("Error: " + ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
		}

		/// <summary>
		/// Shows the progress toast at 0 before any attempt. It then tries the original URL,
		/// followed by the same URL on each alternate port, and returns after the first successful
		/// download.
		/// </summary>
		private async Task DownloadFileWithProgressAsync(string downloadUrl, string destinationPath)
		{
			Globals.TrayStatusAndMenu.ShowDownloadToastWithProgressBar(appName, "Retrieving...", 0d);


			// Entries that do not parse as integers are dropped. For example "8080, x ,9090" gives
			// [8080, 9090], and an empty setting gives no ports, leaving only downloadUrl.
			List<int> alternatePorts = Properties.Settings.Default.ALTERNATE_PORTS.Split(',')
			.Select(port => int.TryParse(port.Trim(), out int portNumber) ? portNumber : (int?)null)
			.Where(p => p.HasValue)
			.Select(p => p!.Value).ToList();

			// The original URL is always first, and the alternate ports keep their order from the
			// setting.
			var urlAttemptsList = new List<string> { downloadUrl }.Concat(alternatePorts.Select(port => ChangeUrlPort(downloadUrl, port))).ToList();

			foreach (var url in urlAttemptsList)
			{
				// A new client is created for each attempt and disposed before the next one.
				using (var client = new HttpClient())
				{
					// Set a custom timeout for individual requests
					client.Timeout = TimeSpan.FromSeconds(30);

					try
					{
						// The 1.5-second token bounds waiting for response headers and is shorter
						// than the 30-second Timeout, so it decides when an attempt is abandoned.
						// Its cancellation surfaces as an OperationCanceledException, which is
						// caught below. A non-success status falls through to the next URL without
						// any exception.
						using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(1.5)))
						using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token))
						{
							if (response.IsSuccessStatusCode)
							{
								// Failures while streaming the body, such as file I/O errors, are
								// not caught by the handlers below and end the whole download.
								await ProcessDownloadAsync(response, destinationPath);
								return; // Download successful, exit loop
							}
						}
					}
					catch (OperationCanceledException)
					{
						// Request timed out, proceed with the next URL
						continue;
					}
					catch (HttpRequestException)
					{
						// HTTP request failed, proceed with the next URL
						continue;
					}

				}
			}

			// All download attempts failed
			throw new Exception($"Failed to download file from all attempted URLs.");
		}

		/// <summary>
		/// A missing Content-Length becomes -1, which turns off intermediate progress, so only the
		/// final "Launching..." toast at 1 appears. For example, with 4,000,000 total bytes, after
		/// 100 full buffers (819,200 bytes) the toast shows 0.2048.
		/// </summary>
		private async Task ProcessDownloadAsync(HttpResponseMessage response, string destinationPath)
		{
			response.EnsureSuccessStatusCode();

			var totalBytes = response.Content.Headers.ContentLength ?? -1L;
			var canReportProgress = totalBytes != -1;

			using (var contentStream = await response.Content.ReadAsStreamAsync())
			using (var fileStream = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 8192, true))
			{
				var totalBytesRead = 0L;
				var buffer = new byte[8192];
				var isMoreToRead = true;

				do
				{
					var bytesRead = await contentStream.ReadAsync(buffer, 0, buffer.Length);
					// A zero-byte read marks the end of the stream; the completion toast is shown
					// then, just before the file stream is closed.
					if (bytesRead == 0)
					{
						isMoreToRead = false;
						Globals.TrayStatusAndMenu.ShowDownloadToastWithProgressBar(appName, "Launching...", 1d);
					}
					else
					{
						totalBytesRead += bytesRead;

						if (canReportProgress)
						{
							// Progress is computed before the chunk is written, so the toast can
							// run one buffer ahead of the bytes already on disk.
							var progress = (double)totalBytesRead / totalBytes;
							Globals.TrayStatusAndMenu.ShowDownloadToastWithProgressBar(appName, "Retrieving...", progress);
						}

						await fileStream.WriteAsync(buffer, 0, bytesRead);
					}
				} while (isMoreToRead);
			}
		}

		private string ChangeUrlPort(string url, int port)
		{
			// Change the port in the URL to the specified port
			UriBuilder uriBuilder = new(url)
			{
				Port = port
			};

			return uriBuilder.ToString();
		}


		/// <summary>
		/// Writes Tailviewer's settings only when the file is absent. They make logFilePath the
		/// selected data source, set the folder data source to *.log files in the MimeTor
		/// program-data folder, and define quick filters that exclude lines matching their values,
		/// along with window, colour, update and export defaults. Exceptions from creating the
		/// directory or saving propagate to the caller.
		/// </summary>
		private bool EnsureXmlFileExists(string filePath)
		{
			// Check if the file already exists
			if (!File.Exists(filePath))
			{
				// Create the XML document
				XDocument doc = new(
					new XElement("xml",
						new XElement("mainwindow",
							new XAttribute("selectedmainpanel", "log"),
							new XAttribute("selectedsidepanel", "quickfilter"),
							new XAttribute("alwaysontop", "false"),
							new XAttribute("isleftsidepanelvisible", "true"),
							new XAttribute("previouswindowstate", "Normal"),
							new XAttribute("top", "0"),
							new XAttribute("left", "0"),
							new XAttribute("width", "1721.33333333333"),
							new XAttribute("height", "1033.33333333333"),
							new XAttribute("state", "Maximized")
						),
						new XElement("datasources",
							new XAttribute("selecteditem", "dcf5b825-7a2b-4e65-a0a6-d640200d138a"),
							new XAttribute("folderdatasourcerecursive", "false"),
							new XAttribute("folderdatasourcepattern", string.Empty),
							new XElement("datasource",
								new XAttribute("file", logFilePath),
								new XAttribute("followtail", "true"),
								new XAttribute("showlinenumbers", "false"),
								new XAttribute("showdeltatimes", "true"),
								new XAttribute("showelapsedtime", "false"),
								new XAttribute("searchterm", string.Empty),
								new XAttribute("levelfilter", "All"),
								new XAttribute("colorbylevel", "true"),
								new XAttribute("hideemptylines", "false"),
								new XAttribute("singleline", "true"),
								new XAttribute("expanded", "true"),
								new XAttribute("visibleentryindex", "1572"),
								new XAttribute("id", "dcf5b825-7a2b-4e65-a0a6-d640200d138a"),
								new XAttribute("parentid", "00000000-0000-0000-0000-000000000000"),
								new XAttribute("logfilefolderpath", "C:\\ProgramData\\MimeTor"),
								new XAttribute("logfileregex", "*.log"),
								new XAttribute("recursive", "false"),
								new XAttribute("lastviewed", "638652975532621339"),
								new XAttribute("horizontaloffset", "0"),
								new XAttribute("mergeddatasourcedisplaymode", "CharacterCode"),
								new XAttribute("displayname", string.Empty),
								new XElement("activatedquickfilters",
									new XElement("quickfilter", new XAttribute("id", "fdb4a7fb-d480-4a87-bd4a-daff726da26e"))),
								new XElement("activatedquickfilters",
									new XElement("quickfilter", new XAttribute("id", "fdb4a7fb-d480-4a87-bd4a-daff726da26e")))
							)
						),
						new XElement("quickfilters",
							new XElement("quickfilter",
								new XAttribute("id", "01dfd547-10b6-4075-89f9-0bfe9e599e9c"),
								new XAttribute("type", "SubstringFilter"),
								new XAttribute("value", "NetFilterLogger"),
								new XAttribute("ignorecase", "true"),
								new XAttribute("isinclude", "false")
							),
							new XElement("quickfilter",
								new XAttribute("id", "fdb4a7fb-d480-4a87-bd4a-daff726da26e"),
								new XAttribute("type", "RegexpFilter"),
								new XAttribute("value", "redirect|bypassing"),
								new XAttribute("ignorecase", "true"),
								new XAttribute("isinclude", "false")
							),
							new XElement("quickfilter",
								new XAttribute("id", "9bd41cbf-b824-4dbd-8642-b52e1ebc1c8d"),
								new XAttribute("type", "SubstringFilter"),
								new XAttribute("value", "*Launching MimeTor*"),
								new XAttribute("ignorecase", "true"),
								new XAttribute("isinclude", "false")
							),
							new XElement("quickfilter",
								new XAttribute("id", "a23b4c42-fcb7-4717-9141-58103ae27ad5"),
								new XAttribute("type", "RegexpFilter"),
								new XAttribute("value", "ping|pong"),
								new XAttribute("ignorecase", "true"),
								new XAttribute("isinclude", "false")
							),
							new XElement("quickfilter",
								new XAttribute("id", "6fca235d-4573-4bdb-8f74-cd19930b77db"),
								new XAttribute("type", "SubstringFilter"),
								new XAttribute("value", string.Empty),
								new XAttribute("ignorecase", "true"),
								new XAttribute("isinclude", "false")
							),
							new XElement("timefilter",
								new XAttribute("mode", "SpecialInterval"),
								new XAttribute("range", "ThisWeek")
							)
						),
						new XElement("autoupdate",
							new XAttribute("checkforupdates", "false"),
							new XAttribute("automaticallyinstallupdates", "false"),
							new XAttribute("passwordsalt", "Cn4V0ZLonbybKEdoMv5urdEnOE3="),
							new XAttribute("proxyserver", string.Empty),
							new XAttribute("proxyusername", string.Empty),
							new XAttribute("proxypassword", string.Empty),
							new XAttribute("pluginrepositories", string.Empty)
						),
						new XElement("export",
							new XAttribute("exportfolder", "C:\\Users\\Sample User\\Documents\\Tailviewer\\Export")
						),
						new XElement("logviewer",
							new XAttribute("linesscrolledperwheeltick", "2"),
							new XAttribute("fontsize", "12"),
							new XAttribute("tabwidth", "4"),
							new XElement("other",
								new XAttribute("foregroundcolor", "#FF000000"),
								new XAttribute("backgroundcolor", "#00FFFFFF")
							),
							new XElement("trace",
								new XAttribute("foregroundcolor", "#FF808080"),
								new XAttribute("backgroundcolor", "#00FFFFFF")
							),
							new XElement("debug",
								new XAttribute("foregroundcolor", "#FF808080"),
								new XAttribute("backgroundcolor", "#00FFFFFF")
							),
							new XElement("info",
								new XAttribute("foregroundcolor", "#FF000000"),
								new XAttribute("backgroundcolor", "#00FFFFFF")
							),
							new XElement("warning",
								new XAttribute("foregroundcolor", "#FFFFFFFF"),
								new XAttribute("backgroundcolor", "#FFFFC300")
							),
							new XElement("error",
								new XAttribute("foregroundcolor", "#FFFFFFFF"),
								new XAttribute("backgroundcolor", "#FFE81123")
							),
							new XElement("fatal",
								new XAttribute("foregroundcolor", "#FFFFFFFF"),
								new XAttribute("backgroundcolor", "#FFE81123")
							)
						),
						new XElement("logfile",
							new XAttribute("defaultencoding", string.Empty)
						),
						new XElement("customformats")
					)
				);

				// doc.Save does not create missing folders, so the parent directory is created
				// first. CreateDirectory does nothing if the folder already exists, and a null or
				// empty directory, as for a bare file name, skips the step.
				string? directory = Path.GetDirectoryName(filePath);
				if (!string.IsNullOrEmpty(directory))
					Directory.CreateDirectory(directory);

				// Save the XML document to file
				doc.Save(filePath);
			}

			// An existing file is reported as success without its contents being read or checked.
			return true;
		}
	}
}
