/*
 * Gathers live PC diagnostics for the main window and turns them into a text report. Each scan
 * button runs its slow work (directory walk, adapter query, ping) on a thread-pool task through
 * Task.Run. The worker then sends its results back through Dispatcher.Invoke, because WPF controls
 * and the bound NetworkItems collection may only be changed on the UI thread. Results are kept in
 * controls and also in shared state such as currentNetwork and the item collections, which
 * BuildReport later reads without running any check again. The PowerShell, registry and JSON
 * helpers return an empty string or false instead of throwing, so callers treat a failure as an
 * absent value.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace PCGuard.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Runs synchronously on the calling thread and waits for a PowerShell process to finish,
        /// so when it is called from the UI thread the window is blocked for that time.
        /// </summary>
        private void CheckUpdateService()
        {
            try
            {
                // Any failure inside the PowerShell call comes back as false rather than an
                // exception, so a failed query shows "Nicht aktiv" and seldom reaches the catch
                // below.
                bool running = IsWindowsUpdateServiceRunning();

                UpdateServiceText.Text = running
                    ? "Aktiv"
                    : "Nicht aktiv";

                UpdateServiceText.Foreground =
                    running ? GreenBrush : RedBrush;

                if (running)
                {
                    UpdateStatusText.Text = "Bereit";
                    UpdateStatusText.Foreground = GreenBrush;
                }
                else
                {
                    UpdateStatusText.Text = "Dienst gestoppt";
                    UpdateStatusText.Foreground = RedBrush;
                }
            }
            catch
            {
                // Only the service text is set here, and UpdateStatusText keeps whatever it showed
                // before.
                UpdateServiceText.Text = "Unbekannt";
                UpdateServiceText.Foreground = OrangeBrush;
            }
        }

        private bool IsWindowsUpdateServiceRunning()
        {
            // With SilentlyContinue a missing service makes the expression print nothing. The
            // helper then returns the empty stderr text, which is not "Running", so the result is
            // false.
            string result = RunPowerShell(
                "(Get-Service -Name wuauserv -ErrorAction SilentlyContinue).Status");

            // The helper already trims its output. This Trim guards the comparison when the error
            // text is returned instead.
            return result.Trim()
                .Equals("Running", StringComparison.OrdinalIgnoreCase);
        }

        private async void MaintenanceScanButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                MaintenanceStatusText.Text = "Analyse läuft...";
                MaintenanceStatusText.Foreground = BlueBrush;
                MaintenanceDescriptionText.Text =
                    "PC Guard analysiert temporäre Dateien und Speicherplatz.";

                // The analysis runs off the UI thread. Its UI updates go through
                // Dispatcher.Invoke, and any exception it throws is rethrown here by await and
                // handled by the catch below.
                await Task.Run(AnalyzeMaintenance);

                MaintenanceStatusText.Text = "Analyse abgeschlossen";
                MaintenanceStatusText.Foreground = GreenBrush;
                MaintenanceDescriptionText.Text =
                    "Die Analyse wurde abgeschlossen. Es wurden keine Dateien automatisch gelöscht.";
            }
            catch (Exception ex)
            {
                MaintenanceStatusText.Text = "Fehler";
                MaintenanceStatusText.Foreground = RedBrush;
                MaintenanceDescriptionText.Text =
                    "Die Wartungsanalyse konnte nicht vollständig durchgeführt werden: " +
                    ex.Message;
            }
        }

        private void AnalyzeMaintenance()
        {
            // The process's TEMP variable wins. Path.GetTempPath is only the fallback when TEMP is
            // unset.
            string userTemp =
                Environment.GetEnvironmentVariable("TEMP")
                ?? Path.GetTempPath();

            string windowsTemp =
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                    "Temp");

            // Each folder size is computed independently. A missing folder contributes 0, so the
            // display never fails on an absent path.
            long userTempBytes = CalculateDirectorySize(userTemp);
            long windowsTempBytes = CalculateDirectorySize(windowsTemp);

            // The free-space check targets the drive holding the system directory, for example the
            // root of the drive containing the Windows system folder. "C:\\" is used only if no
            // root can be parsed.
            string root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";

            double freeGb = 0;

            try
            {
                // A drive that is not ready, or any exception from DriveInfo, leaves freeGb at 0,
                // so the user sees "0.0 GB" rather than an error.
                DriveInfo drive = new DriveInfo(root);

                if (drive.IsReady)
                {
                    // Bytes are divided three times by 1024. For example 53,687,091,200 bytes
                    // gives 50.0, shown as "50.0 GB" with one decimal in the current culture's
                    // format.
                    freeGb = drive.AvailableFreeSpace / 1024d / 1024d / 1024d;
                }
            }
            catch
            {
            }

            // The worker thread must not touch WPF controls, so the three text updates are
            // marshalled to the UI thread in one synchronous call.
            Dispatcher.Invoke(() =>
            {
                UserTempText.Text = FormatStorageSize(userTempBytes);
                WindowsTempText.Text = FormatStorageSize(windowsTempBytes);
                MaintenanceFreeSpaceText.Text = $"{freeGb:F1} GB";
            });
        }

        /// <summary>
        /// Sums file lengths recursively and returns the byte total, or 0 when the directory does
        /// not exist.
        /// </summary>
        private long CalculateDirectorySize(string directory)
        {
            if (!Directory.Exists(directory))
            {
                return 0;
            }

            long size = 0;

            try
            {
                // EnumerateFiles yields lazily. An access error on some subfolder is raised
                // mid-loop and caught by the outer catch, so the total counted up to that point is
                // returned.
                foreach (string file in Directory.EnumerateFiles(
                    directory,
                    "*",
                    SearchOption.AllDirectories))
                {
                    try
                    {
                        // A file that vanished or cannot be inspected is skipped without stopping
                        // the walk.
                        size += new FileInfo(file).Length;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }

            return size;
        }

        /// <summary>
        /// Bytes become megabytes by dividing by 1024 twice. Anything from 1024 MB upwards switches
        /// to gigabytes with two decimals.
        /// </summary>
        private string FormatStorageSize(long bytes)
        {
            double mb = bytes / 1024d / 1024d;

            // For example 1,572,864 bytes is 1.5 MB, shown as "1.5 MB". Exactly 1,073,741,824
            // bytes gives mb = 1024, which fails this test and becomes "1.00 GB".
            if (mb < 1024)
            {
                return $"{mb:F1} MB";
            }

            double gb = mb / 1024d;

            return $"{gb:F2} GB";
        }

        private async void NetworkCheckButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                NetworkStatusText.Text = "Analyse läuft...";
                NetworkStatusText.Foreground = BlueBrush;
                // The list is cleared on the UI thread first so stale adapters disappear at once.
                // AnalyzeNetwork clears it again from its worker.
                NetworkItems.Clear();

                await Task.Run(AnalyzeNetwork);

                NetworkStatusText.Text = "Analyse abgeschlossen";
                NetworkStatusText.Foreground = GreenBrush;
                NetworkDescriptionText.Text =
                    "Netzwerkadapter und Internet-Erreichbarkeit wurden geprüft.";
            }
            catch (Exception ex)
            {
                NetworkStatusText.Text = "Fehler";
                NetworkStatusText.Foreground = RedBrush;
                NetworkDescriptionText.Text =
                    "Netzwerkdiagnose fehlgeschlagen: " + ex.Message;
            }
        }

        /// <summary>
        /// A synchronous variant that lists active adapters without a reachability test. It runs
        /// entirely on the calling thread, so it must be called on the UI thread because it touches
        /// controls directly.
        /// </summary>
        private void LoadNetworkInformation()
        {
            try
            {
                NetworkItems.Clear();

                // Only adapters that are Up count, and loopback is excluded, so a machine with
                // just the loopback interface reports zero connections.
                List<NetworkInterface> adapters =
                    NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n =>
                        n.OperationalStatus == OperationalStatus.Up &&
                        n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                    .ToList();

                currentNetwork = adapters.Count == 0
                    ? "Keine aktive Verbindung"
                    : $"{adapters.Count} aktive Verbindung(en)";

                NetworkText.Text = currentNetwork;

                NetworkAdapterCountText.Text = adapters.Count.ToString();

                foreach (NetworkInterface adapter in adapters)
                {
                    AddNetworkItem(adapter);
                }
            }
            catch
            {
                // On any failure, currentNetwork is also set so the report shows the same
                // placeholder as the window.
                currentNetwork = "Nicht ermittelt";
                NetworkText.Text = currentNetwork;
            }
        }

        private void AnalyzeNetwork()
        {
            // Invoke is synchronous, so the clear completes before any AddNetworkItem call adds to
            // the collection.
            Dispatcher.Invoke(() =>
            {
                NetworkItems.Clear();
            });

            // Uses the same filter as LoadNetworkInformation, so both paths agree on what an
            // active adapter is.
            List<NetworkInterface> adapters =
                NetworkInterface.GetAllNetworkInterfaces()
                .Where(n =>
                    n.OperationalStatus == OperationalStatus.Up &&
                    n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .ToList();

            foreach (NetworkInterface adapter in adapters)
            {
                // Each adapter is added through its own Dispatcher.Invoke inside AddNetworkItem,
                // so items appear one by one while this worker keeps running.
                AddNetworkItem(adapter);
            }

            int adapterCount = adapters.Count;

            bool internetAvailable = false;
            // -1 marks "no reply". Real round-trip times are 0 or more, and the UI below tests
            // pingTime >= 0 to choose between a millisecond value and "Keine Antwort".
            long pingTime = -1;

            try
            {
                using (Ping ping = new Ping())
                {
                    // Sends one ICMP echo to the literal address and waits up to 3000 ms. Timeouts
                    // come back as a non-success status, while exceptions such as having no
                    // network stack are swallowed and leave the defaults.
                    PingReply reply = ping.Send("1.1.1.1", 3000);

                    if (reply.Status == IPStatus.Success)
                    {
                        internetAvailable = true;
                        pingTime = reply.RoundtripTime;
                    }
                }
            }
            catch
            {
            }

            Dispatcher.Invoke(() =>
            {
                NetworkAdapterCountText.Text = adapterCount.ToString();

                NetworkInternetText.Text =
                    internetAvailable
                    ? "Erreichbar"
                    : "Nicht erreichbar";

                NetworkInternetText.Foreground =
                    internetAvailable
                    ? GreenBrush
                    : RedBrush;

                NetworkPingText.Text =
                    pingTime >= 0
                    ? $"{pingTime} ms"
                    : "Keine Antwort";

                NetworkPingText.Foreground =
                    pingTime >= 0
                    ? GreenBrush
                    : OrangeBrush;

                // The summary text is stored in the shared field as well as shown, because
                // BuildReport prints currentNetwork in its NETZWERK section.
                currentNetwork = internetAvailable
                    ? $"{adapterCount} Adapter aktiv – Internet erreichbar"
                    : $"{adapterCount} Adapter aktiv – Internet nicht erreichbar";

                NetworkText.Text = currentNetwork;
            });
        }

        /// <summary>
        /// Reads the adapter's IP configuration and adds one display row. If reading the properties
        /// throws, the adapter is silently left out.
        /// </summary>
        private void AddNetworkItem(NetworkInterface adapter)
        {
            try
            {
                IPInterfaceProperties properties =
                    adapter.GetIPProperties();

                // Only the first IPv4 unicast address is kept, and IPv6 addresses are ignored. An
                // adapter with IPv6 only gets the dash placeholder.
                string ip =
                    properties.UnicastAddresses
                    .Where(a =>
                        a.Address.AddressFamily ==
                        System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(a => a.Address.ToString())
                    .FirstOrDefault()
                    ?? "–";

                // The first gateway of any address family is used, so this may be an IPv6 gateway
                // even though the IP column shows IPv4.
                string gateway =
                    properties.GatewayAddresses
                    .Select(g => g.Address.ToString())
                    .FirstOrDefault()
                    ?? "–";

                // At most three DNS servers are joined with commas. An empty result is replaced by
                // the dash below so the column is never blank.
                string dns =
                    string.Join(
                        ", ",
                        properties.DnsAddresses
                        .Select(d => d.ToString())
                        .Take(3));

                if (string.IsNullOrWhiteSpace(dns))
                {
                    dns = "–";
                }

                // The caller may be a thread-pool worker, so the add is marshalled to the UI
                // thread that owns the bound collection.
                Dispatcher.Invoke(() =>
                {
                    NetworkItems.Add(
                        new NetworkItem
                        {
                            Name = adapter.Name,
                            Type = adapter.NetworkInterfaceType.ToString(),
                            Ip = ip,
                            Gateway = gateway,
                            Dns = dns
                        });
                });
            }
            catch
            {
            }
        }

        private void CreateReportButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                // The report reflects whatever the earlier checks last stored, because BuildReport
                // runs no check itself.
                string report = BuildReport();

                ReportPreviewTextBox.Text = report;

                string desktop =
                    Environment.GetFolderPath(
                        Environment.SpecialFolder.DesktopDirectory);

                // The file name carries a timestamp down to the second. Two clicks within the same
                // second produce the same name, and WriteAllText then replaces the earlier file.
                string fileName =
                    $"PC-Guard-Bericht_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.txt";

                string fullPath = Path.Combine(desktop, fileName);

                // Writes the whole report in one call as UTF-8, so German umlauts and the en dash
                // survive. An I/O or permission error falls to the catch, which shows the message.
                File.WriteAllText(
                    fullPath,
                    report,
                    Encoding.UTF8);

                ReportStatusText.Text = "Bericht erstellt";
                ReportStatusText.Foreground = GreenBrush;

                ReportDescriptionText.Text =
                    "Der Bericht wurde auf dem Desktop gespeichert:\n"
                    + fileName;

                MessageBox.Show(
                    "Der Diagnosebericht wurde erfolgreich erstellt.\n\n" + fullPath,
                    "PC Guard",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                ReportStatusText.Text = "Fehler";
                ReportStatusText.Foreground = RedBrush;

                MessageBox.Show(
                    "Der Bericht konnte nicht erstellt werden:\n\n" + ex.Message,
                    "PC Guard",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Assembles a fixed-layout plain-text report from the cached current* fields and the
        /// DriverItems, DriverUpdateItems, UpdateItems and NetworkItems collections. It reads the
        /// collections directly, so it must run on the UI thread that owns them.
        /// </summary>
        private string BuildReport()
        {
            StringBuilder report = new StringBuilder();

            report.AppendLine("============================================================");
            report.AppendLine("PC GUARD – DIAGNOSEBERICHT");
            report.AppendLine("by Northwind Technik");
            report.AppendLine("============================================================");
            report.AppendLine();
            report.AppendLine($"Erstellt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            report.AppendLine();

            report.AppendLine("SYSTEM");
            report.AppendLine("------------------------------------------------------------");
            report.AppendLine($"Computer:       {currentComputer}");
            report.AppendLine($"Windows:        {currentWindows}");
            report.AppendLine($"Build:          {currentBuild}");
            report.AppendLine($"Prozessor:      {currentProcessor}");
            report.AppendLine($"RAM:            {currentRam}");
            report.AppendLine($"GPU:            {currentGpu}");
            report.AppendLine($"Mainboard:      {currentMotherboard}");
            report.AppendLine($"BIOS:           {currentBios}");
            report.AppendLine();

            report.AppendLine("LAUFWERKE");
            report.AppendLine("------------------------------------------------------------");
            report.AppendLine(currentDrives);
            report.AppendLine();

            report.AppendLine("SICHERHEIT");
            report.AppendLine("------------------------------------------------------------");
            report.AppendLine(currentDefender);
            report.AppendLine();

            report.AppendLine("TREIBER");
            report.AppendLine("------------------------------------------------------------");
            // The problem count uses the IsProblem flag. The following loop lists only those
            // problem devices and omits healthy ones.
            report.AppendLine(
                $"Geräte geprüft: {DriverItems.Count} | " +
                $"Probleme: {DriverItems.Count(x => x.IsProblem)} | " +
                $"Updates: {DriverUpdateItems.Count}");

            foreach (var driver in DriverItems.Where(x => x.IsProblem))
            {
                report.AppendLine($"- {driver.Name} | Hersteller: {driver.Manufacturer} | Treiber: {driver.DriverVersion} | Status: {driver.Status}");
            }

            foreach (var update in DriverUpdateItems)
            {
                report.AppendLine($"- Treiberupdate: {update.Title} | KB: {update.KB} | Größe: {update.Size} | Status: {update.Status}");
            }

            report.AppendLine();

            report.AppendLine("WINDOWS UPDATE");
            report.AppendLine("------------------------------------------------------------");
            report.AppendLine(currentUpdateStatus);
            report.AppendLine();

            // Update entries are listed after the status line in the order the collection holds
            // them. An empty collection leaves just the blank separator.
            foreach (UpdateItem update in UpdateItems)
            {
                report.AppendLine(
                    $"- {update.Title} | KB: {update.KB} | " +
                    $"Größe: {update.Size} | Status: {update.Status}");
            }

            report.AppendLine();

            report.AppendLine("NETZWERK");
            report.AppendLine("------------------------------------------------------------");
            report.AppendLine(currentNetwork);
            report.AppendLine();

            // One line per adapter row currently shown, so the report contains nothing here until
            // a network check or load has filled NetworkItems.
            foreach (NetworkItem item in NetworkItems)
            {
                report.AppendLine(
                    $"- {item.Name} | {item.Type} | " +
                    $"IP: {item.Ip} | Gateway: {item.Gateway} | " +
                    $"DNS: {item.Dns}");
            }

            report.AppendLine();
            report.AppendLine("============================================================");
            report.AppendLine("PC Guard – Diagnose abgeschlossen");
            report.AppendLine("============================================================");

            return report.ToString();
        }

        /// <summary>
        /// Returns the value as text, or an empty string when the key or value is absent or reading
        /// throws, so callers only need to test for emptiness.
        /// </summary>
        private string ReadRegistryValue(string keyPath, string valueName)
        {
            try
            {
                object? value = Registry.GetValue(keyPath, valueName, null);

                return value?.ToString() ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Runs one command in a hidden, profile-less PowerShell and returns its trimmed stdout,
        /// falling back to trimmed stderr and then to an empty string if starting or reading fails.
        /// </summary>
        private string RunPowerShell(string command)
        {
            try
            {
                // Embedded double quotes are backslash-escaped so the command survives being
                // wrapped in quotes on the -Command argument.
                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = "powershell.exe",
                    Arguments =
                        "-NoProfile -NonInteractive -Command \"" +
                        command.Replace("\"", "\\\"") +
                        "\"",

                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    StandardOutputEncoding = Encoding.UTF8
                };

                using Process? process = Process.Start(psi);

                // Stdout is read to the end before stderr, and WaitForExit comes only after both
                // streams are drained.
                string output =
                    process!.StandardOutput.ReadToEnd();

                string error =
                    process.StandardError.ReadToEnd();

                process.WaitForExit();

                // Any stdout text wins even if stderr also has content. Error text is returned
                // only when stdout is blank.
                if (!string.IsNullOrWhiteSpace(output))
                {
                    return output.Trim();
                }

                return error.Trim();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Returns a property as text, or an empty string when the property is missing, is JSON
        /// null, or the element is not an object (TryGetProperty then throws and the catch returns
        /// empty). String values come back without quotes, while objects and arrays come back as
        /// raw JSON text.
        /// </summary>
        private string GetJsonValue(
            JsonElement element,
            string property)
        {
            try
            {
                if (!element.TryGetProperty(property, out JsonElement value))
                {
                    return "";
                }

                if (value.ValueKind == JsonValueKind.Null)
                {
                    return "";
                }

                return value.ToString();
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Accepts JSON true/false directly and otherwise falls back to comparing the text. For
        /// example the string "true" yields true, while the number 1 or a missing property yields
        /// false.
        /// </summary>
        private bool GetJsonBoolean(
            JsonElement element,
            string property)
        {
            try
            {
                if (!element.TryGetProperty(property, out JsonElement value))
                {
                    return false;
                }

                if (value.ValueKind == JsonValueKind.True)
                {
                    return true;
                }

                if (value.ValueKind == JsonValueKind.False)
                {
                    return false;
                }

                return value.ToString()
                    .Equals(
                        "True",
                        StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// The button is disabled for the duration of the check so repeated clicks cannot start
        /// overlapping checks. The finally block re-enables it even if the await throws.
        /// </summary>
        private async void CheckPcGuardUpdateButton_Click(
            object sender,
            RoutedEventArgs e)
        {
            try
            {
                CheckPcGuardUpdateButton.IsEnabled = false;

                await AppUpdater.CheckForUpdatesAsync(true);
            }
            finally
            {
                CheckPcGuardUpdateButton.IsEnabled = true;
            }
        }
    }
}
