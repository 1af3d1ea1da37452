/*
 * Gathers Windows, hardware and drive details from the registry, .NET APIs and PowerShell CIM
 * queries, caches them in the current* fields, and writes them to both the dashboard and the
 * System page text blocks. Virus scans and signature updates run Defender cmdlets in a PowerShell
 * script on a thread-pool thread. The script reports back through marker lines such as
 * PCGUARD_SCAN_RESULT, which UpdateSecurityResultFromPowerShell and GetPowerShellMessage parse.
 * Each finished scan is put at the front of ScanHistoryItems, capped at ten entries and saved as
 * JSON, which LoadScanHistory reads back. The scan handlers disable all four scan and update
 * buttons and re-enable them in finally blocks, the update button only while no signature update
 * is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PCGuard.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Refreshes the system details in a fixed order: Windows first, then hardware, then
        /// drives, and only then copies the cached current* values onto the System page. The
        /// loaders catch their own lookup failures and show placeholder text. The red "Fehler"
        /// state therefore appears only for an exception that escapes them.
        /// </summary>
        private void SystemCheckButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                LoadWindowsInformation();
                LoadHardwareInformation();
                LoadDriveInformation();

                // Must run after the three loaders, because it copies the current* fields they
                // just filled; running it first would show the values of the previous check.
                CopySystemInformationToSystemPage();

                SystemStatusText.Text = "OK";
                SystemStatusText.Foreground = GreenBrush;

                MessageBox.Show(
                    "Die Systeminformationen wurden erfolgreich aktualisiert.",
                    "PC Guard",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information
                );
            }
            catch (Exception ex)
            {
                SystemStatusText.Text = "Fehler";
                SystemStatusText.Foreground = RedBrush;

                MessageBox.Show(
                    "Die Systemprüfung konnte nicht vollständig durchgeführt werden.\n\n" +
                    ex.Message,
                    "PC Guard",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
        }

        /// <summary>
        /// Builds the Windows label and build string from the CurrentVersion registry key and
        /// writes both to the dashboard and the System page. When CurrentBuild parses as an integer
        /// it decides the name shown, and the registry ProductName is kept only when it does not.
        /// </summary>
        private void LoadWindowsInformation()
        {
            try
            {
                string productName =
                    ReadRegistryValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                        "ProductName"
                    );

                string displayVersion =
                    ReadRegistryValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                        "DisplayVersion"
                    );

                string currentBuildValue =
                    ReadRegistryValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                        "CurrentBuild"
                    );

                string ubr =
                    ReadRegistryValue(
                        @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion",
                        "UBR"
                    );

                // A missing ProductName falls back to the plain word "Windows", which survives
                // only when CurrentBuild is not a number.
                if (string.IsNullOrWhiteSpace(productName))
                {
                    productName = "Windows";
                }

                if (int.TryParse(currentBuildValue, out int buildNumber))
                {
                    // Builds from 22000 upward are labelled Windows 11 and lower ones Windows 10,
                    // so 22000 gives "Windows 11" and 21999 gives "Windows 10", whatever
                    // ProductName says.
                    if (buildNumber >= 22000)
                    {
                        productName = "Windows 11";
                    }
                    else
                    {
                        productName = "Windows 10";
                    }
                }

                // DisplayVersion is appended after one space only when it is present; an empty
                // DisplayVersion leaves the name unchanged.
                currentWindows =
                    productName + (string.IsNullOrWhiteSpace(displayVersion) ? "" : " " + displayVersion);

                // The UBR value is joined with a dot when present, so a build of 12345 and a UBR
                // of 678 give "12345.678"; without a UBR the bare build is used.
                currentBuild =
                    string.IsNullOrWhiteSpace(ubr)
                        ? currentBuildValue
                        : currentBuildValue + "." + ubr;

                WindowsVersionText.Text = currentWindows;
                BuildText.Text = currentBuild;

                SystemWindowsText.Text = currentWindows;
                SystemBuildText.Text = currentBuild;
            }
            catch
            {
                // Any exception replaces both values with "Nicht ermittelbar" on both pages, so
                // text from an earlier successful check is not left behind.
                currentWindows = "Nicht ermittelbar";
                currentBuild = "Nicht ermittelbar";

                WindowsVersionText.Text = currentWindows;
                BuildText.Text = currentBuild;

                SystemWindowsText.Text = currentWindows;
                SystemBuildText.Text = currentBuild;
            }
        }

        /// <summary>
        /// Each getter catches its own errors and returns a fallback or "Nicht ermittelt", so one
        /// failed query does not stop the others from being filled in.
        /// </summary>
        private void LoadHardwareInformation()
        {
            currentProcessor = GetProcessorName();
            currentRam = GetRamInformation();
            currentGpu = GetGraphicsCard();
            currentMotherboard = GetMotherboard();
            currentBios = GetBiosInformation();

            ComputerNameText.Text = currentComputer;
            ProcessorText.Text = currentProcessor;
            RamText.Text = currentRam;
            GpuText.Text = currentGpu;
            MotherboardText.Text = currentMotherboard;
            BiosText.Text = currentBios;

            SystemProcessorText.Text = currentProcessor;
            SystemRamText.Text = currentRam;
            SystemGpuText.Text = currentGpu;
            SystemMotherboardText.Text = currentMotherboard;
            SystemBiosText.Text = currentBios;
        }

        /// <summary>
        /// Reads the name of the first logical processor from the registry and trims it. It falls
        /// back to the PROCESSOR_IDENTIFIER environment variable, and to "Nicht ermittelt" when
        /// that is also absent.
        /// </summary>
        private string GetProcessorName()
        {
            try
            {
                string value =
                    ReadRegistryValue(
                        @"HKEY_LOCAL_MACHINE\HARDWARE\DESCRIPTION\System\CentralProcessor\0",
                        "ProcessorNameString"
                    );

                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value.Trim();
                }

                return Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Nicht ermittelt";
            }
            catch
            {
                return "Nicht ermittelt";
            }
        }

        /// <summary>
        /// Tries the CIM total physical memory first. If PowerShell throws or prints something that
        /// is not a whole number, it falls through to the garbage-collector figure. Bytes become
        /// gigabytes by dividing by 1024 three times, so 17179869184 bytes shows as 16 GB,
        /// formatted with one decimal.
        /// </summary>
        private string GetRamInformation()
        {
            try
            {
                string output =
                    RunPowerShell(
                        "(Get-CimInstance Win32_ComputerSystem).TotalPhysicalMemory"
                    ).Trim();

                if (long.TryParse(output, out long bytes))
                {
                    double gigabytes = bytes / 1024.0 / 1024.0 / 1024.0;
                    return $"{gigabytes:F1} GB";
                }
            }
            catch
            {
            }

            try
            {
                // Fallback: the total memory the runtime reports as available to the garbage
                // collector, converted the same way.
                var memory = GC.GetGCMemoryInfo();
                double gigabytes = memory.TotalAvailableMemoryBytes / 1024.0 / 1024.0 / 1024.0;
                return $"{gigabytes:F1} GB";
            }
            catch
            {
                return "Nicht ermittelt";
            }
        }

        private string GetGraphicsCard()
        {
            try
            {
                // Lists every video controller that has a non-empty name and joins the names with
                // " | ", so a machine with two adapters shows both names on one line.
                string output =
                    RunPowerShell(
                        "(Get-CimInstance Win32_VideoController | Where-Object {$_.Name} | Select-Object -ExpandProperty Name) -join ' | '"
                    );

                return string.IsNullOrWhiteSpace(output) ? "Nicht ermittelt" : output.Trim();
            }
            catch
            {
                return "Nicht ermittelt";
            }
        }

        private string GetMotherboard()
        {
            try
            {
                // Prints the manufacturer and product separated by a space. When both are empty
                // the output is a single space, which the whitespace check turns into "Nicht
                // ermittelt".
                string output =
                    RunPowerShell(
                        "$b=Get-CimInstance Win32_BaseBoard; \"$($b.Manufacturer) $($b.Product)\""
                    );

                return string.IsNullOrWhiteSpace(output) ? "Nicht ermittelt" : output.Trim();
            }
            catch
            {
                return "Nicht ermittelt";
            }
        }

        private string GetBiosInformation()
        {
            try
            {
                // Same pattern for the BIOS: manufacturer plus SMBIOS BIOS version, with an
                // all-empty result mapped to "Nicht ermittelt".
                string output =
                    RunPowerShell(
                        "$b=Get-CimInstance Win32_BIOS; \"$($b.Manufacturer) $($b.SMBIOSBIOSVersion)\""
                    );

                return string.IsNullOrWhiteSpace(output) ? "Nicht ermittelt" : output.Trim();
            }
            catch
            {
                return "Nicht ermittelt";
            }
        }

        /// <summary>
        /// Describes every drive that reports IsReady, which skips a drive without media, with one
        /// line per drive. The lines are joined with newlines into one string for both text blocks.
        /// An empty list shows "Keine Laufwerke ermittelt", and any exception shows "Nicht
        /// ermittelt".
        /// </summary>
        private void LoadDriveInformation()
        {
            try
            {
                var drives =
                    DriveInfo.GetDrives()
                        .Where(d => d.IsReady)
                        .Select(d =>
                        {
                            double totalGb = d.TotalSize / 1024.0 / 1024.0 / 1024.0;
                            double freeGb = d.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;

                            // A drive C:\ with 100 GB free of 500 GB reads "C:\ 100.0 GB frei /
                            // 500.0 GB", with the decimal mark following the current culture.
                            return $"{d.Name} {freeGb:F1} GB frei / {totalGb:F1} GB";
                        })
                        .ToList();

                currentDrives =
                    drives.Count == 0
                        ? "Keine Laufwerke ermittelt"
                        : string.Join("\n", drives);

                DrivesText.Text = currentDrives;
                SystemDrivesText.Text = currentDrives;
            }
            catch
            {
                currentDrives = "Nicht ermittelt";
                DrivesText.Text = currentDrives;
                SystemDrivesText.Text = currentDrives;
            }
        }

        /// <summary>
        /// Sets the page heading and rewrites every System page field from the cached current*
        /// values, including fields the loaders already set, so the page matches the last completed
        /// loads.
        /// </summary>
        private void CopySystemInformationToSystemPage()
        {
            PageTitle.Text = "System";
            PageSubtitle.Text = "Hardware, Windows und Laufwerke.";

            SystemWindowsText.Text = currentWindows;
            SystemBuildText.Text = currentBuild;
            SystemProcessorText.Text = currentProcessor;
            SystemRamText.Text = currentRam;
            SystemGpuText.Text = currentGpu;
            SystemMotherboardText.Text = currentMotherboard;
            SystemBiosText.Text = currentBios;
            SystemDrivesText.Text = currentDrives;
        }

        /// <summary>
        /// async void matches the event handler signature; exceptions from the scan itself are
        /// handled inside RunDefenderScanAsync.
        /// </summary>
        private async void QuickVirusScanButton_Click(object sender, RoutedEventArgs e)
        {
            await RunDefenderScanAsync("QuickScan", "Schnellüberprüfung");
        }

        private async void FullVirusScanButton_Click(object sender, RoutedEventArgs e)
        {
            await RunDefenderScanAsync("FullScan", "Vollständige Überprüfung");
        }

        /// <summary>
        /// Runs a Defender quick or full scan through a PowerShell script on a thread-pool thread,
        /// passes the output to UpdateSecurityResultFromPowerShell, then refreshes the Defender
        /// status. scanType is pasted into the script text, so it must be a valid Start-MpScan
        /// -ScanType value; the two callers pass the literals QuickScan and FullScan. scanName is
        /// the German label used in the status text and the history entry.
        /// </summary>
        private async Task RunDefenderScanAsync(string scanType, string scanName)
        {
            // Taken before anything else so the recorded duration covers the whole run; it also
            // becomes the history date.
            DateTime scanStarted = DateTime.Now;

            try
            {
                // All four scan and update buttons stay disabled until the finally block, so none
                // of them can start another scan or update while this one runs.
                QuickVirusScanButton.IsEnabled = false;
                FullVirusScanButton.IsEnabled = false;
                CustomVirusScanButton.IsEnabled = false;
                DefenderUpdateButton.IsEnabled = false;

                SecurityScanStatusText.Text = scanName + " wird durchgeführt...";
                SecurityScanStatusText.Foreground = BlueBrush;

                SecurityScanProgressBar.Visibility = Visibility.Visible;
                SecurityScanProgressBar.IsIndeterminate = true;

                // Errors inside the script are caught in PowerShell and printed as a
                // PCGUARD_SCAN_ERROR: line, so success is decided from the text and not from an
                // exception. After the scan the script counts the threats Get-MpThreat lists,
                // tries Remove-MpThreat while ignoring its failure, waits one second and counts
                // again. Remediated is the drop, floored at zero: 3 before and 1 after gives
                // Remediated=2.
                string script = @"
$ErrorActionPreference = 'Stop'
try {
    Start-MpScan -ScanType " + scanType + @" -ErrorAction Stop

    $threatsBefore = @(Get-MpThreat -ErrorAction SilentlyContinue)
    $detectedCount = $threatsBefore.Count
    $remediatedCount = 0

    if ($detectedCount -gt 0) {
        try {
            Remove-MpThreat -ErrorAction Stop
            Start-Sleep -Seconds 1
        }
        catch {
        }

        $threatsAfter = @(Get-MpThreat -ErrorAction SilentlyContinue)
        $remediatedCount = [Math]::Max(0, $detectedCount - $threatsAfter.Count)
    }

    Write-Output ('PCGUARD_SCAN_RESULT|Detected=' + $detectedCount + '|Remediated=' + $remediatedCount)
}
catch {
    Write-Output ('PCGUARD_SCAN_ERROR:' + $_.Exception.Message)
}";

                // Task.Run keeps the UI thread responsive during a long scan. The await resumes on
                // the UI thread, which the control updates that follow depend on.
                string output =
                    await Task.Run(() => RunPowerShell(script));

                UpdateSecurityResultFromPowerShell(output, scanName, null, scanStarted);
                // Refreshes the service and scan-age fields so they reflect the scan that just
                // finished.
                LoadDefenderInformation();
            }
            catch (Exception ex)
            {
                // Reached only when starting PowerShell or handling its output throws; failures
                // inside the script arrive as text instead.
                SecurityScanStatusText.Text = scanName + " konnte nicht durchgeführt werden.";
                SecurityScanStatusText.Foreground = RedBrush;

                MessageBox.Show(
                    ex.Message,
                    "PC Guard – Virenscanner",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                // Runs on every exit path, so the progress bar is hidden and the buttons come back
                // even after an error.
                SecurityScanProgressBar.IsIndeterminate = false;
                SecurityScanProgressBar.Visibility = Visibility.Collapsed;

                QuickVirusScanButton.IsEnabled = true;
                FullVirusScanButton.IsEnabled = true;
                CustomVirusScanButton.IsEnabled = true;
                DefenderUpdateButton.IsEnabled = !defenderUpdateRunning;
            }
        }

        /// <summary>
        /// Lets the user pick one or more files and runs a Defender custom scan on exactly those.
        /// It follows the same disable, run, report and restore sequence as RunDefenderScanAsync.
        /// Cancelling the dialog returns before any UI state changes.
        /// </summary>
        private async void CustomVirusScanButton_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog
            {
                Title = "Datei für PC Guard auswählen",
                Filter = "Alle Dateien (*.*)|*.*",
                CheckFileExists = true,
                Multiselect = true
            };

            if (dialog.ShowDialog() != true)
            {
                return;
            }

            // Taken after the dialog closes, so time spent choosing files is not counted in the
            // duration.
            DateTime scanStarted = DateTime.Now;

            try
            {
                QuickVirusScanButton.IsEnabled = false;
                FullVirusScanButton.IsEnabled = false;
                CustomVirusScanButton.IsEnabled = false;
                DefenderUpdateButton.IsEnabled = false;

                SecurityScanStatusText.Text = "Benutzerdefinierte Überprüfung wird durchgeführt...";
                SecurityScanStatusText.Foreground = BlueBrush;

                SecurityScanProgressBar.Visibility = Visibility.Visible;
                SecurityScanProgressBar.IsIndeterminate = true;

                // Wraps each path in single quotes as a PowerShell literal and doubles every
                // straight or typographic single quote, since PowerShell treats those as quote
                // marks too; C:\a'b.txt becomes 'C:\a''b.txt'. The quoted paths are joined with
                // commas into an @(...) list that the script scans one path at a time, since
                // -ScanPath takes a single string.
                string escaped =
                    string.Join(
                        ",",
                        dialog.FileNames.Select(p => "'" + Regex.Replace(p, "['\u2018\u2019\u201A\u201B]", "$0$0") + "'")
                    );

                // Uses the same marker lines as the quick and full scan script but has no
                // one-second pause. Like there, a Remove-MpThreat failure is ignored, so the
                // finished scan still reports its threats and only Remediated stays lower.
                string script = @"
$ErrorActionPreference = 'Stop'
try {
    foreach ($scanPath in @(" + escaped + @")) {
        Start-MpScan -ScanType CustomScan -ScanPath $scanPath -ErrorAction Stop
    }
    $threatsBefore = @(Get-MpThreat -ErrorAction SilentlyContinue)
    $detectedCount = $threatsBefore.Count
    $remediatedCount = 0
    if ($detectedCount -gt 0) {
        try {
            Remove-MpThreat -ErrorAction Stop
        }
        catch {
        }
        $threatsAfter = @(Get-MpThreat -ErrorAction SilentlyContinue)
        $remediatedCount = [Math]::Max(0, $detectedCount - $threatsAfter.Count)
    }
    Write-Output ('PCGUARD_SCAN_RESULT|Detected=' + $detectedCount + '|Remediated=' + $remediatedCount)
}
catch {
    Write-Output ('PCGUARD_SCAN_ERROR:' + $_.Exception.Message)
}";

                string output =
                    await Task.Run(() => RunPowerShell(script));

                // Passes the number of selected files as the files-scanned count. Quick and full
                // scans pass null, which is shown as "Von Defender nicht bereitgestellt".
                UpdateSecurityResultFromPowerShell(output, "Benutzerdefinierte Überprüfung", dialog.FileNames.Length, scanStarted);

                LoadDefenderInformation();
            }
            catch (Exception ex)
            {
                SecurityScanStatusText.Text = "Die benutzerdefinierte Überprüfung konnte nicht gestartet werden.";
                SecurityScanStatusText.Foreground = RedBrush;

                MessageBox.Show(
                    ex.Message,
                    "PC Guard – Virenscanner",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                SecurityScanProgressBar.IsIndeterminate = false;
                SecurityScanProgressBar.Visibility = Visibility.Collapsed;
                QuickVirusScanButton.IsEnabled = true;
                FullVirusScanButton.IsEnabled = true;
                CustomVirusScanButton.IsEnabled = true;
                DefenderUpdateButton.IsEnabled = !defenderUpdateRunning;
            }
        }

        /// <summary>
        /// True while a signature update runs, so a scan that ends in the meantime leaves the
        /// update button disabled instead of allowing a second update.
        /// </summary>
        private bool defenderUpdateRunning;

        /// <summary>
        /// Runs Update-MpSignature on a thread-pool thread. Success is judged only by the
        /// PCGUARD_UPDATE_SUCCESS marker appearing anywhere in the output, compared
        /// case-insensitively. Only this button is disabled while the update runs; the scan buttons
        /// stay usable.
        /// </summary>
        private async void DefenderUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                DefenderUpdateButton.IsEnabled = false;
                defenderUpdateRunning = true;

                SecurityScanStatusText.Text = "Sicherheitsintelligenz wird aktualisiert...";
                SecurityScanStatusText.Foreground = BlueBrush;

                string script = @"
try {
    Update-MpSignature -ErrorAction Stop
    Write-Output 'PCGUARD_UPDATE_SUCCESS'
}
catch {
    Write-Output ('PCGUARD_UPDATE_ERROR:' + $_.Exception.Message)
}";

                string output =
                    await Task.Run(() => RunPowerShell(script));

                if (output.Contains("PCGUARD_UPDATE_SUCCESS", StringComparison.OrdinalIgnoreCase))
                {
                    SecurityScanStatusText.Text = "Sicherheitsintelligenz wurde erfolgreich aktualisiert.";
                    SecurityScanStatusText.Foreground = GreenBrush;

                    // Reloads the Defender status so the new signature version appears; on failure
                    // the status fields are left as they were.
                    LoadDefenderInformation();
                }
                else
                {
                    // Takes the text after PCGUARD_UPDATE_ERROR:, or the whole trimmed output when
                    // that marker is absent.
                    string message = GetPowerShellMessage(output, "PCGUARD_UPDATE_ERROR:");

                    SecurityScanStatusText.Text = "Sicherheitsintelligenz konnte nicht aktualisiert werden.";
                    SecurityScanStatusText.Foreground = RedBrush;

                    MessageBox.Show(
                        message,
                        "PC Guard – Defender-Update",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning
                    );
                }
            }
            catch (Exception ex)
            {
                SecurityScanStatusText.Text = "Beim Aktualisieren der Sicherheitsintelligenz ist ein Fehler aufgetreten.";
                SecurityScanStatusText.Foreground = RedBrush;

                MessageBox.Show(
                    ex.Message,
                    "PC Guard – Defender-Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                defenderUpdateRunning = false;
                DefenderUpdateButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Turns the scan script's marker lines into the summary fields, the status text and a
        /// history entry. An error marker ends the method with a message box and adds no history
        /// entry. Otherwise the Detected and Remediated numbers are read from the
        /// PCGUARD_SCAN_RESULT line.
        /// </summary>
        private void UpdateSecurityResultFromPowerShell(string output, string scanName, int? filesScanned, DateTime scanStarted)
        {
            SecurityScanProgressBar.IsIndeterminate = false;
            // Shows a full bar; the caller's finally block hides it afterwards.
            SecurityScanProgressBar.Value = 100;

            TimeSpan duration = DateTime.Now - scanStarted;
            // The mm\:ss pattern drops the hours component, so runs of an hour or more switch to
            // hh\:mm\:ss: 65 seconds gives 01:05, and 1 h 2 min 3 s gives 01:02:03.
            string durationText = duration.TotalHours >= 1
                ? duration.ToString(@"hh\:mm\:ss")
                : duration.ToString(@"mm\:ss");

            if (output.Contains("PCGUARD_SCAN_ERROR:", StringComparison.OrdinalIgnoreCase))
            {
                string message = GetPowerShellMessage(output, "PCGUARD_SCAN_ERROR:");

                SecurityScanStatusText.Text = scanName + " konnte nicht abgeschlossen werden.";
                SecurityScanStatusText.Foreground = RedBrush;

                MessageBox.Show(
                    message,
                    "PC Guard – Virenscanner",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );

                return;
            }

            // Both groups accept digits only. A missing or malformed result line leaves both
            // counts at 0, and the scan is then reported as finding no threats.
            var match =
                System.Text.RegularExpressions.Regex.Match(
                    output,
                    @"PCGUARD_SCAN_RESULT\|Detected=(\d+)\|Remediated=(\d+)",
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase
                );

            int detectedThreats = 0;
            int remediatedThreats = 0;

            if (match.Success)
            {
                // The TryParse results are not checked, so a number too large for int sets that
                // count to 0.
                int.TryParse(match.Groups[1].Value, out detectedThreats);
                int.TryParse(match.Groups[2].Value, out remediatedThreats);
            }

            SecurityThreatCountText.Text = detectedThreats.ToString();
            SecurityRemediatedCountText.Text = remediatedThreats.ToString();
            SecurityLastScanDateText.Text = scanStarted.ToString("dd.MM.yyyy HH:mm");
            SecurityScanDurationText.Text = durationText;
            // N0 adds group separators to the selected-file count; null means the caller supplied
            // no count.
            string filesText = filesScanned.HasValue ? filesScanned.Value.ToString("N0") : "Von Defender nicht bereitgestellt";
            SecurityFilesScannedText.Text = filesText;

            string result;
            if (detectedThreats == 0)
            {
                result = "Keine Bedrohungen gefunden";
                SecurityLastScanResultText.Text = result;
                SecurityScanStatusText.Text = scanName + " abgeschlossen – keine Bedrohungen gefunden.";
                SecurityLastScanResultText.Foreground = GreenBrush;
                SecurityScanStatusText.Foreground = GreenBrush;
            }
            else
            {
                result = $"{detectedThreats} Bedrohung(en) erkannt";
                SecurityLastScanResultText.Text = result;
                SecurityScanStatusText.Text = $"{scanName} abgeschlossen – {detectedThreats} erkannt, {remediatedThreats} behandelt.";
                // Green when every detected threat was remediated, orange otherwise: 2 detected
                // and 1 remediated gives orange, while 2 and 2 gives green.
                SecurityLastScanResultText.Foreground = remediatedThreats >= detectedThreats ? GreenBrush : OrangeBrush;
                SecurityScanStatusText.Foreground = remediatedThreats >= detectedThreats ? GreenBrush : OrangeBrush;
            }

            // Recorded for every completed scan, clean ones included; the error path above returns
            // before this point.
            AddScanHistory(new ScanHistoryItem
            {
                Date = scanStarted,
                ScanType = scanName,
                Result = result,
                Threats = detectedThreats,
                Remediated = remediatedThreats,
                FilesScanned = filesScanned,
                Duration = duration
            });
        }

        /// <summary>
        /// Puts the newest entry first, removes entries from the end until at most ten remain, then
        /// writes the whole list to ScanHistoryFilePath as indented JSON. The in-memory list
        /// changes before the write, so if saving fails the entry still shows in this session but
        /// is gone after a restart.
        /// </summary>
        private void AddScanHistory(ScanHistoryItem item)
        {
            ScanHistoryItems.Insert(0, item);

            while (ScanHistoryItems.Count > 10)
            {
                ScanHistoryItems.RemoveAt(ScanHistoryItems.Count - 1);
            }

            try
            {
                // Creates the folder first, because File.WriteAllText does not create missing
                // directories.
                string directory = System.IO.Path.GetDirectoryName(ScanHistoryFilePath);
                if (!string.IsNullOrWhiteSpace(directory))
                {
                    System.IO.Directory.CreateDirectory(directory);
                }

                var json = System.Text.Json.JsonSerializer.Serialize(
                    ScanHistoryItems.ToList(),
                    new System.Text.Json.JsonSerializerOptions { WriteIndented = true }
                );

                System.IO.File.WriteAllText(ScanHistoryFilePath, json);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restores up to ten entries from the JSON file, newest first by Date, and fills the
        /// last-scan summary fields from the newest one. A missing file or a null result leaves the
        /// current list untouched, and any read or parse error is ignored.
        /// </summary>
        private void LoadScanHistory()
        {
            try
            {
                if (!System.IO.File.Exists(ScanHistoryFilePath))
                {
                    return;
                }

                string json = System.IO.File.ReadAllText(ScanHistoryFilePath);
                var items = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<ScanHistoryItem>>(json);

                if (items == null)
                {
                    return;
                }

                ScanHistoryItems.Clear();

                // Sorting here lets a file stored in any order still list the newest scan first,
                // matching the order AddScanHistory keeps.
                foreach (var item in items.OrderByDescending(i => i.Date).Take(10))
                {
                    ScanHistoryItems.Add(item);
                }

                // After sorting, the first item is the most recent scan, and its values replace
                // the summary fields.
                var last = ScanHistoryItems.FirstOrDefault();
                if (last != null)
                {
                    SecurityLastScanDateText.Text = last.Date.ToString("dd.MM.yyyy HH:mm");
                    SecurityFilesScannedText.Text = last.FilesText;
                    SecurityScanDurationText.Text = last.DurationText;
                    SecurityLastScanResultText.Text = last.Result;
                    SecurityThreatCountText.Text = last.Threats.ToString();
                    SecurityRemediatedCountText.Text = last.Remediated.ToString();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the text that follows the first case-insensitive occurrence of prefix, up to the
        /// next line break. For "x\nPCGUARD_SCAN_ERROR: Zugriff verweigert\nmehr" it returns
        /// "Zugriff verweigert". Without the prefix the whole trimmed output is returned, and an
        /// empty message after the prefix becomes "Unbekannter Fehler.".
        /// </summary>
        private string GetPowerShellMessage(string output, string prefix)
        {
            int index = output.IndexOf(prefix, StringComparison.OrdinalIgnoreCase);

            if (index < 0)
            {
                return output.Trim();
            }

            string message = output.Substring(index + prefix.Length).Trim();
            int lineBreak = message.IndexOfAny(new[] { '\r', '\n' });

            if (lineBreak >= 0)
            {
                message = message.Substring(0, lineBreak).Trim();
            }

            return string.IsNullOrWhiteSpace(message)
                ? "Unbekannter Fehler."
                : message;
        }

        /// <summary>
        /// Refreshes the Defender status before switching to the security page and highlighting its
        /// navigation button.
        /// </summary>
        private void SecurityCheckButton_Click(object sender, RoutedEventArgs e)
        {
            LoadDefenderInformation();
            ShowPage(SecurityPage);
            SetActiveNavigationButton(SecurityButton);
        }

        /// <summary>
        /// Queries Get-MpComputerStatus as compact JSON and fills the Defender fields from it;
        /// RunPowerShell is called directly, on the calling thread. Blank output or any parse error
        /// falls back to SetDefenderUnavailable, and the exception path also writes the error text
        /// into the page description.
        /// </summary>
        private void LoadDefenderInformation()
        {
            try
            {
                // Selecting six properties gives one small JSON object whose property names the
                // reads below look up.
                string script = @"
$status = Get-MpComputerStatus |
Select-Object AMServiceEnabled,
AntivirusEnabled,
RealTimeProtectionEnabled,
AntivirusSignatureVersion,
QuickScanAge,
FullScanAge

$status | ConvertTo-Json -Compress
";

                string output = RunPowerShell(script);

                if (string.IsNullOrWhiteSpace(output))
                {
                    SetDefenderUnavailable();
                    return;
                }

                using var document = JsonDocument.Parse(output);
                var root = document.RootElement;

                bool amServiceEnabled = GetJsonBoolean(root, "AMServiceEnabled");
                bool antivirusEnabled = GetJsonBoolean(root, "AntivirusEnabled");
                bool realTimeProtectionEnabled = GetJsonBoolean(root, "RealTimeProtectionEnabled");

                string signatureVersion = GetJsonValue(root, "AntivirusSignatureVersion");
                string quickScanAge = GetJsonValue(root, "QuickScanAge");
                string fullScanAge = GetJsonValue(root, "FullScanAge");

                DefenderServiceText.Text = amServiceEnabled ? "Aktiv" : "Nicht aktiv";
                DefenderAntivirusText.Text = antivirusEnabled ? "Aktiv" : "Nicht aktiv";
                DefenderRealtimeText.Text = realTimeProtectionEnabled ? "Aktiv" : "Nicht aktiv";
                DefenderSignatureText.Text = string.IsNullOrWhiteSpace(signatureVersion) ? "Nicht ermittelt" : signatureVersion;
                DefenderQuickScanText.Text = FormatScanAge(quickScanAge);
                DefenderFullScanText.Text = FormatScanAge(fullScanAge);

                currentDefender =
                    $"Dienst: {(amServiceEnabled ? "Aktiv" : "Nicht aktiv")}, " +
                    $"Antivirus: {(antivirusEnabled ? "Aktiv" : "Nicht aktiv")}, " +
                    $"Echtzeitschutz: {(realTimeProtectionEnabled ? "Aktiv" : "Nicht aktiv")}";

                DefenderText.Text = currentDefender;

                // "Geschützt" requires the service, antivirus and real-time protection all to be
                // enabled; if any one is false, "Prüfen" is shown in orange.
                if (amServiceEnabled && antivirusEnabled && realTimeProtectionEnabled)
                {
                    SecurityStatusText.Text = "Geschützt";
                    SecurityStatusText.Foreground = GreenBrush;

                    SecurityPageStatusText.Text = "Geschützt";
                    SecurityPageStatusText.Foreground = GreenBrush;
                    SecurityPageDescriptionText.Text = "Microsoft Defender meldet einen aktiven Grundschutz.";
                }
                else
                {
                    SecurityStatusText.Text = "Prüfen";
                    SecurityStatusText.Foreground = OrangeBrush;

                    SecurityPageStatusText.Text = "Prüfen";
                    SecurityPageStatusText.Foreground = OrangeBrush;
                    SecurityPageDescriptionText.Text = "Mindestens eine Defender-Komponente ist nicht aktiv.";
                }
            }
            catch (Exception ex)
            {
                SetDefenderUnavailable();
                SecurityPageDescriptionText.Text =
                    "Defender-Informationen konnten nicht vollständig gelesen werden: " + ex.Message;
            }
        }

        /// <summary>
        /// Resets every Defender field to the not-determined text and colours both status labels
        /// orange. SecurityPageDescriptionText is not touched, so after blank output the previous
        /// description stays, while the exception path sets its own.
        /// </summary>
        private void SetDefenderUnavailable()
        {
            currentDefender = "Nicht ermittelbar";
            DefenderText.Text = currentDefender;

            DefenderServiceText.Text = "Nicht ermittelt";
            DefenderAntivirusText.Text = "Nicht ermittelt";
            DefenderRealtimeText.Text = "Nicht ermittelt";
            DefenderSignatureText.Text = "Nicht ermittelt";
            DefenderQuickScanText.Text = "Nicht ermittelt";
            DefenderFullScanText.Text = "Nicht ermittelt";

            SecurityStatusText.Text = "Nicht geprüft";
            SecurityStatusText.Foreground = OrangeBrush;

            SecurityPageStatusText.Text = "Nicht geprüft";
            SecurityPageStatusText.Foreground = OrangeBrush;
        }

        /// <summary>
        /// Turns a day count into German text: 0 gives "Heute", 1 gives "1 Tag", 5 gives "5 Tage",
        /// and any negative number gives "Nie / unbekannt". Blank input gives "Nicht ermittelt",
        /// and text that is not an integer is shown unchanged.
        /// </summary>
        private string FormatScanAge(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Nicht ermittelt";
            }

            if (int.TryParse(value, out int days))
            {
                if (days < 0)
                {
                    return "Nie / unbekannt";
                }

                if (days == 0)
                {
                    return "Heute";
                }

                if (days == 1)
                {
                    return "1 Tag";
                }

                return $"{days} Tage";
            }

            return value;
        }

        /// <summary>
        /// Disables the button, marks the three counters as pending, then awaits
        /// RunDriverCheckAsync. An exception from the check produces the red error state and a
        /// message box, and the button is re-enabled in every case.
        /// </summary>
        private async void SearchDriversButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                SearchDriversButton.IsEnabled = false;

                DriverMainStatusText.Text = "Prüfung läuft...";
                DriverMainStatusText.Foreground = BlueBrush;

                DriverDescriptionText.Text =
                    "PC Guard analysiert installierte Geräte, Treiberinformationen und verfügbare Treiberupdates.";

                // The ellipses show the counters as pending while the check runs.
                DriverProblemCountText.Text = "…";
                DriverUpdateCountText.Text = "…";
                DriverDeviceCountText.Text = "…";

                await RunDriverCheckAsync();
            }
            catch (Exception ex)
            {
                DriverMainStatusText.Text = "Fehler";
                DriverMainStatusText.Foreground = RedBrush;

                DriverDescriptionText.Text =
                    "Die Treiberprüfung konnte nicht vollständig durchgeführt werden.";

                MessageBox.Show(
                    "Fehler bei der Treiberprüfung:\n\n" + ex.Message,
                    "PC Guard – Treiberprüfung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error
                );
            }
            finally
            {
                SearchDriversButton.IsEnabled = true;
            }
        }
    }
}
