/*
 * Collects every plug-and-play device with its driver details through a PowerShell CIM query,
 * turns the JSON output into DriverItems entries, and then summarizes devices, problems and
 * Windows Update driver offers in the status, description and footer texts. RunDriverCheckAsync
 * clears both lists, runs the device scan and then the update scan on worker threads, and records
 * a failure of either instead of stopping. SearchInstalledDrivers parses the script output and
 * hands each device to AddDriverFromJson, which normalizes the fields and adds the item on the UI
 * thread. All counts and texts are computed only after both scans have finished.
 */
using System;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace PCGuard.App
{
    public partial class MainWindow : System.Windows.Window
    {
        private async System.Threading.Tasks.Task RunDriverCheckAsync()
        {
            // Both lists are cleared first because the scans only append to them, so a repeated
            // check would otherwise show duplicates.
            DriverItems.Clear();
            DriverUpdateItems.Clear();

            Exception? deviceScanException = null;
            Exception? updateScanException = null;

            try
            {
                // The PowerShell work runs off the UI thread, and AddDriverFromJson marshals each
                // add back through the Dispatcher. The await releases the UI thread, so those
                // synchronous Invoke calls do not block.
                await System.Threading.Tasks.Task.Run(SearchInstalledDrivers);
            }
            catch (Exception exception)
            {
                deviceScanException = exception;
            }

            try
            {
                // This runs only after the device scan has completed, and it runs even when the
                // device scan failed. Its exception is kept so the other scan's results still
                // count.
                await System.Threading.Tasks.Task.Run(SearchWindowsDriverUpdates);
            }
            catch (Exception exception)
            {
                updateScanException = exception;
            }

            // Items added before a scan failed are still counted, so a partial scan yields partial
            // totals.
            var totalDevices = DriverItems.Count;
            var driverProblemCount = DriverItems.Count(x => x.IsProblem);
            var updateCount = DriverUpdateItems.Count;

            DriverDeviceCountText.Text = totalDevices.ToString();
            DriverProblemCountText.Text = driverProblemCount.ToString();
            DriverUpdateCountText.Text = updateCount.ToString();

            // The method throws only when both scans failed, and the combined message keeps both
            // causes. The counters above have already been written at that point.
            if (deviceScanException is not null && updateScanException is not null)
            {
                throw new System.InvalidOperationException("Geräteprüfung: " + deviceScanException.Message + "\n\nWindows-Update-Treibersuche: " + updateScanException.Message);
            }

            // The status follows a fixed order: partial failure, then problems, then updates, then
            // OK. For example, 3 problem devices and 2 updates give red "3 Problem(e) erkannt".
            if (deviceScanException is not null || updateScanException is not null)
            {
                DriverMainStatusText.Text = "Teilweise geprüft";
                DriverMainStatusText.Foreground = OrangeBrush;
            }
            else if (driverProblemCount > 0)
            {
                DriverMainStatusText.Text = $"{driverProblemCount} Problem(e) erkannt";
                DriverMainStatusText.Foreground = RedBrush;
            }
            else if (updateCount > 0)
            {
                DriverMainStatusText.Text = $"{updateCount} Treiberupdate(s) verfügbar";
                DriverMainStatusText.Foreground = OrangeBrush;
            }
            else
            {
                DriverMainStatusText.Text = "Treiberstatus OK";
                DriverMainStatusText.Foreground = GreenBrush;
            }

            var sb = new StringBuilder();
            sb.Append($"{totalDevices} Geräte geprüft. {driverProblemCount} Geräte mit auffälligem Status.");
            sb.Append(updateCount > 0 ? $" Windows Update meldet {updateCount} verfügbare(s) Treiberupdate(s)." : " Windows Update meldet derzeit keine verfügbaren Treiberupdates.");

            // These notes are added on top of the count sentences, so the description still
            // reports whatever was found.
            if (deviceScanException is not null)
            {
                sb.Append(" Die Geräteprüfung war teilweise nicht verfügbar.");
            }

            if (updateScanException is not null)
            {
                sb.Append(" Die Windows-Update-Treibersuche war nicht verfügbar.");
            }

            DriverDescriptionText.Text = sb.ToString();
            DriverListFooterText.Text = $"{totalDevices} Geräte | {driverProblemCount} Problem(e) | {updateCount} Treiberupdate(s)";
        }

        private void SearchInstalledDrivers()
        {
            // The script indexes the signed drivers by DeviceID and joins them to each entity.
            // Devices without a match get empty driver fields and IsSigned false. A failed driver
            // query is silently skipped, but a failed entity query stops the script.
            const string script = @"
$ErrorActionPreference = 'Stop'
$drivers = @{}
Get-CimInstance Win32_PnPSignedDriver -ErrorAction SilentlyContinue | Where-Object { $_.DeviceID } | ForEach-Object { $drivers[$_.DeviceID] = $_ }
$items = @(Get-CimInstance Win32_PnPEntity -ErrorAction Stop | Where-Object { $_.DeviceID } | ForEach-Object {
    $d = $drivers[$_.DeviceID]
    $errorCode = if ($null -ne $_.ConfigManagerErrorCode) { [int]$_.ConfigManagerErrorCode } else { 0 }
    $status = [string]$_.Status
    if ([string]::IsNullOrWhiteSpace($status)) { $status = 'Unbekannt' }
    $driverVersion = ''; $driverDate = ''; $infName = ''; $signer = ''
    if ($null -ne $d) { $driverVersion = [string]$d.DriverVersion; $driverDate = [string]$d.DriverDate; $infName = [string]$d.InfName; $signer = [string]$d.Signer }
    [pscustomobject]@{
        Name=[string]$_.Name; Manufacturer=[string]$_.Manufacturer; DeviceId=[string]$_.DeviceID; Class=[string]$_.PNPClass; Status=$status; ErrorCode=$errorCode; DriverVersion=$driverVersion; DriverDate=$driverDate; InfName=$infName; Signer=$signer; IsSigned=if ($null -ne $d) { [bool]$d.IsSigned } else { $false }
    }
})
$items | ConvertTo-Json -Compress -Depth 5
";
            var output = RunPowerShell(script);
            // Empty output is treated as a failed scan rather than as zero devices.
            if (string.IsNullOrWhiteSpace(output))
            {
                throw new InvalidOperationException("Windows konnte keine Plug-and-Play-Geräteinformationen bereitstellen.");
            }

            try
            {
                using var document = JsonDocument.Parse(output);
                var root = document.RootElement;

                // ConvertTo-Json receives the piped items, so a single device arrives as a bare
                // object instead of an array. Other root kinds add nothing.
                if (root.ValueKind == JsonValueKind.Object)
                {
                    AddDriverFromJson(root);
                }
                else if (root.ValueKind == JsonValueKind.Array)
                {
                    foreach (var element in root.EnumerateArray())
                    {
                        AddDriverFromJson(element);
                    }
                }
            }
            catch (JsonException exception)
            {
                throw new InvalidOperationException("Die Treiberinformationen konnten nicht verarbeitet werden.", exception);
            }
        }

        private void AddDriverFromJson(JsonElement element)
        {
            var name = GetJsonValue(element, "Name");
            var manufacturer = GetJsonValue(element, "Manufacturer");
            var deviceId = GetJsonValue(element, "DeviceId");
            var deviceClass = GetJsonValue(element, "Class");
            var statusText = GetJsonValue(element, "Status");
            var driverVersion = GetJsonValue(element, "DriverVersion");
            var driverDate = FormatDriverDate(GetJsonValue(element, "DriverDate"));
            var infName = GetJsonValue(element, "InfName");
            var signer = GetJsonValue(element, "Signer");
            var errorCode = GetJsonInt(element, "ErrorCode");
            var isSigned = GetJsonBoolean(element, "IsSigned");

            if (string.IsNullOrWhiteSpace(name))
            {
                name = "Unbekanntes Gerät";
            }

            // A device is a problem if its error code is nonzero or its status is anything other
            // than OK. Because the script replaces a blank status with 'Unbekannt', such devices
            // count as problems. For example, code 28 shows "Fehler (Code 28)", and code 0 with
            // status "Degraded" shows "Degraded".
            var isProblem = errorCode != 0 || (!string.IsNullOrWhiteSpace(statusText) && !statusText.Equals("OK", System.StringComparison.OrdinalIgnoreCase));
            var status = errorCode != 0 ? $"Fehler (Code {errorCode})" : isProblem ? statusText : "OK";

            if (string.IsNullOrWhiteSpace(driverVersion))
            {
                driverVersion = "Nicht ermittelt";
            }

            if (string.IsNullOrWhiteSpace(driverDate))
            {
                driverDate = "Nicht ermittelt";
            }

            // Invoke is synchronous, so every item is in DriverItems before the scan task
            // completes and before the counts are read.
            Dispatcher.Invoke(() =>
            {
                DriverItems.Add(new DriverItem
                {
                    Name = name,
                    Manufacturer = string.IsNullOrWhiteSpace(manufacturer) ? "–" : manufacturer,
                    DriverVersion = driverVersion,
                    DriverDate = driverDate,
                    Status = status,
                    DeviceId = deviceId,
                    Class = string.IsNullOrWhiteSpace(deviceClass) ? "–" : deviceClass,
                    InfName = string.IsNullOrWhiteSpace(infName) ? "–" : infName,
                    Signer = string.IsNullOrWhiteSpace(signer) ? (isSigned ? "Signatur vorhanden" : "Nicht signiert / unbekannt") : signer,
                    IsSigned = isSigned,
                    ErrorCode = errorCode,
                    IsProblem = isProblem
                });
            });
        }
    }
}
