/*
 * Builds four extra cards into MainWindow's pages: a repair centre that launches confirmed
 * commands in an elevated console, a network test, a collapsible technician text view, and a
 * Windows event analysis. Each Add method returns early unless its page's Content is a StackPanel.
 * Otherwise it appends a card built with the shared CreateCard, CreateSectionTitle, CreateSubtitle
 * and CreatePrimaryButton helpers. Slow work such as process launch, ping, DNS lookups and event
 * log reads runs through Task.Run, and the results are written back to the controls after the
 * await. Actions are recorded through LogEnhancement into the shared enhancementLog list, which is
 * capped in size.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCGuard.App;

public partial class MainWindow
{
    // ===================================================================
    // ADVANCED ENHANCEMENT MODULE – Repairs, Network and Technician Mode
    // ===================================================================
    private void AddMaintenanceTools()
    {
        // Without a StackPanel as page content there is nowhere to append the card, so the method
        // quietly does nothing.
        if (MaintenancePage.Content is not StackPanel content)
            return;

        var card = CreateCard();
        var stack = new StackPanel();
        stack.Children.Add(CreateSectionTitle("REPARATURCENTER"));
        stack.Children.Add(CreateSubtitle("Windows-Reparaturen werden erst nach deiner Bestätigung gestartet."));

        // All repair buttons share this one status line, so it always shows the outcome of the
        // most recent button that was confirmed.
        var status = new TextBlock
        {
            Text = "Keine Reparatur ausgeführt.",
            Foreground = new SolidColorBrush(Color.FromRgb(175,197,232)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,15,0,15)
        };
        stack.Children.Add(status);

        var commands = new StackPanel();
        // Each button captures its own caption and command string, and passes the command
        // unchanged to cmd.exe.
        commands.Children.Add(CreateRepairButton("SYSTEMDATEIEN PRÜFEN – SFC", "sfc /scannow", status));
        commands.Children.Add(CreateRepairButton("WINDOWS-IMAGE PRÜFEN – DISM", "DISM /Online /Cleanup-Image /CheckHealth", status));
        commands.Children.Add(CreateRepairButton("DNS-CACHE LEEREN", "ipconfig /flushdns", status));
        commands.Children.Add(CreateRepairButton("NETZWERKSTACK ZURÜCKSETZEN", "netsh winsock reset", status));
        stack.Children.Add(commands);

        stack.Children.Add(new TextBlock
        {
            Text="Hinweis: Einige Reparaturen benötigen Administratorrechte und können einen Neustart erforderlich machen.",
            Foreground=new SolidColorBrush(Color.FromRgb(255,165,0)),
            FontSize=12,
            TextWrapping=TextWrapping.Wrap,
            Margin=new Thickness(0,18,0,0)
        });

        card.Child = stack;
        content.Children.Add(card);
    }

    /// <summary>
    /// Wires one repair button. On click it asks for confirmation, launches the command elevated,
    /// and reports whether the launch happened. It does not report whether the repair itself
    /// succeeded.
    /// </summary>
    private Button CreateRepairButton(string caption, string command, TextBlock status)
    {
        var button = CreatePrimaryButton(caption);
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.Margin = new Thickness(0,4,0,4);
        button.Click += async (_, _) =>
        {
            // The dialog shows both caption and raw command, so the user sees exactly what will
            // run before Windows asks for elevation.
            var result = MessageBox.Show(
                $"Möchtest du folgende Reparatur wirklich starten?\n\n{caption}\n\nBefehl:\n{command}\n\nPC Guard führt den Vorgang mit Administratorrechten aus.",
                "PC Guard – Reparatur",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the dialog, aborts before anything is
            // launched or logged.
            if (result != MessageBoxResult.Yes)
                return;

            // The button stays disabled while the launch is awaited, so a second click cannot
            // start a duplicate console in the meantime.
            button.IsEnabled = false;
            try
            {
                status.Text = "Reparatur wird gestartet...";
                LogEnhancement($"Reparatur gestartet: {command}");

                // The repair is launched in a persistent elevated console window.
                // This avoids RedirectStandardOutput issues in elevated processes and lets Windows show the repair output.
                bool started = await RunElevatedCommandAsync(command);

                // A true result only means a console process was created. The command may still be
                // running or may fail inside that window.
                status.Text = started
                    ? "Reparatur wurde gestartet. Windows meldet die Ausgabe im geöffneten Systemfenster."
                    : "Reparatur wurde abgebrochen oder konnte nicht gestartet werden.";

                LogEnhancement(started
                    ? $"Reparaturprozess erfolgreich gestartet: {command}"
                    : $"Reparatur nicht gestartet: {command}");
            }
            catch (Exception ex)
            {
                status.Text = "Fehler: " + ex.Message;
                LogEnhancement("Reparaturfehler: " + ex.Message);
            }
            finally
            {
                // Runs on success, failure and exception alike, so the button never stays
                // disabled.
                button.IsEnabled = true;
            }
        };

        return button;
    }

    /// <summary>
    /// Returns true once an elevated cmd.exe has been started and false when starting fails. The
    /// UAC prompt and process creation run on a pool thread so the window stays responsive.
    /// </summary>
    private Task<bool> RunElevatedCommandAsync(string command)
    {
        return Task.Run(() =>
        {
            try
            {
                // Verb "runas" only takes effect with UseShellExecute set to true, which is what
                // triggers the Windows elevation prompt. The "/k" switch keeps the console open
                // after the command ends so its output stays readable.
                var psi = new ProcessStartInfo
                {
                    FileName = "cmd.exe",
                    Arguments = "/k " + command,
                    UseShellExecute = true,
                    Verb = "runas"
                };

                // The Process object is disposed right after the start. Disposing only releases
                // the handle and does not end the console.
                using var proc = Process.Start(psi);
                return proc != null;
            }
            catch
            {
                // Declining the UAC prompt makes Process.Start throw, and that lands here as
                // false, which the caller reports as cancelled or not started.
                return false;
            }
        });
    }

    /// <summary>
    /// Adds a card whose button runs CheckNetworkHealth off the UI thread and prints the four
    /// results as text lines.
    /// </summary>
    private void AddNetworkDiagnostics()
    {
        if (NetworkPage.Content is not StackPanel content)
            return;

        var card = CreateCard();
        var stack = new StackPanel();
        stack.Children.Add(CreateSectionTitle("ERWEITERTE NETZWERKDIAGNOSE"));
        stack.Children.Add(CreateSubtitle("Internet, DNS, Gateway und Latenz getrennt prüfen."));

        var result = new TextBlock
        {
            Text = "Noch keine Diagnose durchgeführt.",
            Foreground = new SolidColorBrush(Color.FromRgb(175,197,232)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,15,0,15)
        };

        var button = CreatePrimaryButton("NETZWERK JETZT TESTEN");
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;
            try
            {
                result.Text = "Netzwerkdiagnose läuft...";
                // The ping, the DNS lookup and the adapter scan can each block for seconds, so
                // they run on a pool thread. After the await, execution is back on the UI thread
                // to update result.
                var info = await Task.Run(CheckNetworkHealth);

                var sb = new StringBuilder();
                sb.AppendLine($"Internet: {(info.InternetAvailable ? "OK" : "Nicht erreichbar")}");
                // PingMs is only assigned on a successful reply, so a negative value stands for no
                // reply.
                sb.AppendLine($"Ping: {(info.PingMs >= 0 ? info.PingMs + " ms" : "Keine Antwort")}");
                sb.AppendLine($"DNS: {(info.DnsWorking ? "OK" : "Fehler")}");
                sb.AppendLine($"Gateway: {(info.GatewayFound ? "Erkannt" : "Nicht erkannt")}");
                result.Text = sb.ToString();
                LogEnhancement("Erweiterte Netzwerkdiagnose durchgeführt.");
            }
            catch (Exception ex)
            {
                result.Text = "Fehler: " + ex.Message;
            }
            finally
            {
                button.IsEnabled = true;
            }
        };

        stack.Children.Add(result);
        stack.Children.Add(button);
        card.Child = stack;
        content.Children.Add(card);
    }

    /// <summary>
    /// Runs three independent probes, each in its own try block, so one failure never hides the
    /// others. Pinging a literal address needs no name resolution, so "Internet OK" together with
    /// "DNS Fehler" points to a resolution problem rather than a missing connection.
    /// </summary>
    private NetworkHealthInfo CheckNetworkHealth()
    {
        var info = new NetworkHealthInfo();
        try
        {
            using var ping = new Ping();
            // The timeout is 3000 ms. A timeout or unreachable status returns normally with a
            // non-Success status and leaves both fields unset.
            var reply = ping.Send("1.1.1.1", 3000);
            if (reply.Status == IPStatus.Success)
            {
                info.InternetAvailable = true;
                info.PingMs = reply.RoundtripTime;
            }
        }
        catch { }

        try
        {
            // Any resolution exception sets DnsWorking to false. An entry that comes back with no
            // addresses also counts as not working.
            var dnsResult = Dns.GetHostEntry("www.microsoft.com");
            info.DnsWorking = dnsResult.AddressList.Length > 0;
        }
        catch { info.DnsWorking = false; }

        try
        {
            foreach (var adapter in NetworkInterface.GetAllNetworkInterfaces())
            {
                // Disconnected adapters and the loopback interface are skipped because neither can
                // provide a route to a gateway.
                if (adapter.OperationalStatus == OperationalStatus.Up &&
                    adapter.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                {
                    var gateway = adapter.GetIPProperties().GatewayAddresses;
                    // Only IPv4 gateways count. An adapter that has nothing but IPv6 gateways
                    // leaves GatewayFound false.
                    if (gateway.Any(g => g.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork))
                    {
                        info.GatewayFound = true;
                        // One adapter with a gateway is enough, so the scan stops at the first
                        // match.
                        break;
                    }
                }
            }
        }
        catch { }

        return info;
    }

    /// <summary>
    /// Adds a toggle button to the dashboard that shows or hides a read-only text box containing
    /// BuildTechnicianInformation's report.
    /// </summary>
    private void AddTechnicianMode()
    {
        if (DashboardPage.Content is not StackPanel content)
            return;

        var card = CreateCard();
        var stack = new StackPanel();
        stack.Children.Add(CreateSectionTitle("TECHNIKER-MODUS"));
        stack.Children.Add(CreateSubtitle("Detaillierte Informationen für Diagnose und Vor-Ort-Service."));

        var button = CreatePrimaryButton("TECHNISCHE DETAILS ANZEIGEN");
        var details = new TextBox
        {
            Visibility = Visibility.Collapsed,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            Background = new SolidColorBrush(Color.FromRgb(13,27,49)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(38,59,94)),
            Padding = new Thickness(12),
            Margin = new Thickness(0,15,0,0),
            MinHeight = 180,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };

        button.Click += (_, _) =>
        {
            if (details.Visibility == Visibility.Collapsed)
            {
                // The text is rebuilt every time the panel opens, so reopening it picks up the
                // current field values and a fresh timestamp.
                details.Text = BuildTechnicianInformation();
                details.Visibility = Visibility.Visible;
                button.Content = "TECHNISCHE DETAILS AUSBLENDEN";
                LogEnhancement("Techniker-Modus geöffnet.");
            }
            else
            {
                // Hiding only collapses the box. The old text stays in it until the next open
                // replaces it.
                details.Visibility = Visibility.Collapsed;
                button.Content = "TECHNISCHE DETAILS ANZEIGEN";
            }
        };

        stack.Children.Add(button);
        stack.Children.Add(details);
        card.Child = stack;
        content.Children.Add(card);
    }

    /// <summary>
    /// Joins the current fields into a fixed-layout plain-text report, with headed sections for
    /// drives, network and security. Each field is inserted exactly as stored.
    /// </summary>
    private string BuildTechnicianInformation()
    {
        var sb = new StringBuilder();
        sb.AppendLine("PC GUARD – TECHNIKER-MODUS");
        sb.AppendLine("========================================");
        sb.AppendLine();
        sb.AppendLine($"Computer: {currentComputer}");
        sb.AppendLine($"Windows: {currentWindows}");
        sb.AppendLine($"Build: {currentBuild}");
        sb.AppendLine($"Prozessor: {currentProcessor}");
        sb.AppendLine($"RAM: {currentRam}");
        sb.AppendLine($"GPU: {currentGpu}");
        sb.AppendLine($"Mainboard: {currentMotherboard}");
        sb.AppendLine($"BIOS: {currentBios}");
        sb.AppendLine();
        sb.AppendLine("LAUFWERKE");
        sb.AppendLine("----------------------------------------");
        sb.AppendLine(currentDrives);
        sb.AppendLine();
        sb.AppendLine("NETZWERK");
        sb.AppendLine("----------------------------------------");
        sb.AppendLine(currentNetwork);
        sb.AppendLine();
        sb.AppendLine("SICHERHEIT");
        sb.AppendLine("----------------------------------------");
        sb.AppendLine(currentDefender);
        sb.AppendLine();
        // The timestamp records when the report was built, not when the values in it were
        // collected.
        sb.AppendLine($"Zeitpunkt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
        return sb.ToString();
    }

    /// <summary>
    /// Appends a timestamped line to the shared log and keeps only the newest 500 lines.
    /// </summary>
    private void LogEnhancement(string message)
    {
        var line = $"{DateTime.Now:dd.MM.yyyy HH:mm:ss} | {message}";
        // The lock serialises this add-and-trim step with any other thread that locks the same
        // list.
        lock (enhancementLog)
        {
            enhancementLog.Add(line);
            // When the 501st line arrives, the oldest one at index 0 is removed, so the count
            // settles at 500. RemoveAt(0) shifts the whole list each time.
            if (enhancementLog.Count > 500)
                enhancementLog.RemoveAt(0);
        }
    }

    /// <summary>
    /// Shared card style: a rounded dark panel with 18 units of bottom margin, so stacked cards
    /// stay spaced apart.
    /// </summary>
    private Border CreateCard()
    {
        return new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(21,39,68)),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(20),
            Margin = new Thickness(0,0,0,18)
        };
    }

    private TextBlock CreateSectionTitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = Brushes.White,
            FontSize = 20,
            FontWeight = FontWeights.Bold
        };
    }

    private TextBlock CreateSubtitle(string text)
    {
        return new TextBlock
        {
            Text = text,
            Foreground = new SolidColorBrush(Color.FromRgb(121,178,255)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,4,0,0)
        };
    }

    /// <summary>
    /// Shared button style. Callers set Margin or HorizontalAlignment afterwards when they need a
    /// different layout.
    /// </summary>
    private Button CreatePrimaryButton(string text)
    {
        return new Button
        {
            Content = text,
            Background = new SolidColorBrush(Color.FromRgb(40,100,232)),
            Foreground = Brushes.White,
            BorderThickness = new Thickness(0),
            FontWeight = FontWeights.SemiBold,
            FontSize = 13,
            Padding = new Thickness(18,10,18,10),
            HorizontalAlignment = HorizontalAlignment.Left,
            Cursor = System.Windows.Input.Cursors.Hand
        };
    }

    // ===================================================================
    // WINDOWS-EREIGNISDIAGNOSE
    // ===================================================================
    private void AddEventDiagnostics()
    {
        // The flag makes sure this card is added only once, however often the method is called.
        if (eventDiagnosticsAdded)
            return;

        if (SystemPage.Content is not StackPanel content)
            return;

        // The flag is set only after the page check passes. A call made before SystemPage holds a
        // StackPanel can therefore succeed on a later attempt.
        eventDiagnosticsAdded = true;

        var card = CreateCard();
        var stack = new StackPanel();

        stack.Children.Add(CreateSectionTitle("WINDOWS-EREIGNISDIAGNOSE"));
        stack.Children.Add(CreateSubtitle("Analyse der letzten Windows-Warnungen, Fehler und kritischen Ereignisse."));

        var summary = new TextBlock
        {
            Text = "Noch keine Ereignisanalyse durchgeführt.",
            Foreground = new SolidColorBrush(Color.FromRgb(175, 197, 232)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 15, 0, 12)
        };

        stack.Children.Add(summary);

        var counters = new StackPanel
        {
            Orientation = Orientation.Horizontal
        };

        // Each counter starts at "0"; the line under its label is later overwritten with the
        // matching count from the analysis result.
        var critical = CreateEventCounter("KRITISCH", "0", Color.FromRgb(255, 77, 90));
        var errors = CreateEventCounter("FEHLER", "0", Color.FromRgb(255, 140, 0));
        var warnings = CreateEventCounter("WARNUNGEN", "0", Color.FromRgb(255, 190, 60));

        counters.Children.Add(CreateCounterPanel(critical));
        counters.Children.Add(CreateCounterPanel(errors));
        counters.Children.Add(CreateCounterPanel(warnings));

        stack.Children.Add(counters);

        var eventOutput = new TextBox
        {
            Visibility = Visibility.Collapsed,
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = new SolidColorBrush(Color.FromRgb(13, 27, 49)),
            Foreground = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(38, 59, 94)),
            Padding = new Thickness(14),
            Margin = new Thickness(0, 15, 0, 0),
            MinHeight = 300,
            MaxHeight = 520
        };

        stack.Children.Add(eventOutput);

        var scanButton = CreatePrimaryButton("WINDOWS-EREIGNISSE ANALYSIEREN");
        scanButton.Margin = new Thickness(0, 15, 0, 0);

        scanButton.Click += async (_, _) =>
        {
            scanButton.IsEnabled = false;
            summary.Text = "Windows-Ereignisprotokolle werden analysiert...";
            // The output box opens straight away with a waiting message, so the user sees progress
            // while the logs are read.
            eventOutput.Visibility = Visibility.Visible;
            eventOutput.Text =
                "PC Guard liest die Windows-Ereignisprotokolle...\r\n\r\n" +
                "Bitte warten...";

            try
            {
                // Reading the System and Application logs can take a long time, so
                // AnalyzeWindowsEvents runs on a pool thread. Everything after the await runs on
                // the UI thread.
                var result = await Task.Run(AnalyzeWindowsEvents);

                critical.Text = critical.Text.Split('\n')[0] + "\n" + result.CriticalCount;
                errors.Text = errors.Text.Split('\n')[0] + "\n" + result.ErrorCount;
                warnings.Text = warnings.Text.Split('\n')[0] + "\n" + result.WarningCount;

                summary.Text = BuildEventSummary(result);
                eventOutput.Text = result.DetailedReport;

                LogEnhancement(
                    $"Windows-Ereignisdiagnose abgeschlossen: " +
                    $"{result.CriticalCount} kritisch, " +
                    $"{result.ErrorCount} Fehler, " +
                    $"{result.WarningCount} Warnungen.");
            }
            catch (Exception ex)
            {
                // If the analysis fails, the counters keep their previous values and only the
                // summary and output box show the error.
                summary.Text = "Die Ereignisdiagnose konnte nicht vollständig durchgeführt werden.";
                eventOutput.Text =
                    "FEHLER BEI DER EREIGNISDIAGNOSE\r\n" +
                    "==============================================\r\n\r\n" +
                    ex.Message;

                LogEnhancement("Fehler bei der Ereignisdiagnose: " + ex.Message);
            }
            finally
            {
                scanButton.IsEnabled = true;
            }
        };

        stack.Children.Add(scanButton);

        stack.Children.Add(new TextBlock
        {
            Text =
                "PC Guard untersucht standardmäßig die Windows-Ereignisprotokolle „System“ und „Application“ " +
                "der letzten 48 Stunden. Ereignisse werden technisch eingeordnet, " +
                "ohne automatisch einen Hardwaredefekt zu behaupten.",
            Foreground = new SolidColorBrush(Color.FromRgb(130, 155, 190)),
            FontSize = 11,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 12, 0, 0)
        });

        card.Child = stack;
        content.Children.Add(card);
    }

    /// <summary>
    /// Collects warnings and errors from the last 48 hours in both logs into one list, sorted
    /// newest first, and then has BuildEventReport work on the merged list.
    /// </summary>
    private EventDiagnosticResult AnalyzeWindowsEvents()
    {
        var result = new EventDiagnosticResult();
        // This uses local time, which matches EventLogEntry.TimeGenerated, so the age comparison
        // in AnalyzeEventLog is made in the same clock.
        var since = DateTime.Now.AddHours(-48);

        var entries = new List<EventLogEntryInfo>();

        // Both calls add to the same list and result. A failure in one log is recorded in
        // LogErrors and does not stop the other log from being read.
        AnalyzeEventLog("System", since, entries, result);
        AnalyzeEventLog("Application", since, entries, result);

        // Sorting happens after both logs are merged, so entries from System and Application are
        // interleaved by time.
        result.Entries = entries
            .OrderByDescending(e => e.TimeGenerated)
            .ToList();

        BuildEventReport(result);

        return result;
    }

    /// <summary>
    /// Walks every entry in one log, including those older than the cutoff, which are skipped one
    /// by one. It adds matching entries to entries and raises the counters in result.
    /// </summary>
    private void AnalyzeEventLog(
        string logName,
        DateTime since,
        List<EventLogEntryInfo> entries,
        EventDiagnosticResult result)
    {
        try
        {
            using var log = new EventLog(logName);

            foreach (EventLogEntry entry in log.Entries)
            {
                try
                {
                    // Entries older than the cutoff are skipped here instead of ending the loop,
                    // because the code makes no assumption about the order of the collection.
                    if (entry.TimeGenerated < since)
                        continue;

                    // Information and audit entries are ignored. Only Error and Warning entries go
                    // on to be counted.
                    if (entry.EntryType != EventLogEntryType.Error &&
                        entry.EntryType != EventLogEntryType.Warning)
                    {
                        continue;
                    }

                    var info = new EventLogEntryInfo
                    {
                        LogName = logName,
                        TimeGenerated = entry.TimeGenerated,
                        Source = SafeText(entry.Source),
                        // The low 16 bits of InstanceId are the event ID that Event Viewer shows;
                        // the bits above hold qualifiers such as severity.
                        EventId = entry.InstanceId & 0xFFFF,
                        Type = entry.EntryType,
                        Message = CleanEventMessage(entry.Message)
                    };

                    // The category is already stored on info when it is passed to
                    // DetermineEventAssessment.
                    info.Category = DetermineEventCategory(info);
                    info.Assessment = DetermineEventAssessment(info);

                    entries.Add(info);

                    // Error and warning counts exclude each other. The critical count is checked
                    // separately below.
                    if (entry.EntryType == EventLogEntryType.Error)
                        result.ErrorCount++;
                    else if (entry.EntryType == EventLogEntryType.Warning)
                        result.WarningCount++;

                    // A critical event is also counted as an error or a warning. For example, one
                    // error that IsCriticalEvent accepts gives ErrorCount 1 and CriticalCount 1.
                    if (IsCriticalEvent(info))
                        result.CriticalCount++;
                }
                catch
                {
                    // Einzelne Ereignisse können unter Windows defekt oder nicht lesbar sein.
                    // Sie werden übersprungen, ohne die gesamte Analyse zu beenden.
                }
            }
        }
        catch (Exception ex)
        {
            // This catches failures to open or enumerate the whole log. Entries already added
            // before the failure stay in the results.
            result.LogErrors.Add(logName + ": " + ex.Message);
        }
    }

    /// <summary>
    /// Maps an event's source to a display category by testing keyword groups in a fixed order. The
    /// first group that ContainsAny accepts wins, and "WINDOWS SYSTEM" is the fallback.
    /// </summary>
    private string DetermineEventCategory(EventLogEntryInfo entry)
    {
        // A null source is replaced by an empty string, so ContainsAny always receives a non-null
        // string.
        var source = entry.Source ?? "";

        // The hardware and storage keywords are tested first, so a source matching both this group
        // and a later one is filed as hardware.
        if (ContainsAny(source,
                "ACPI", "Kernel-Power", "Disk", "Ntfs", "storahci",
                "stornvme", "iaStor", "WHEA", "volmgr"))
        {
            return "HARDWARE / SPEICHER";
        }

        if (ContainsAny(source,
                "WindowsUpdate", "Windows Update", "WindowsUpdateClient", "UpdateAgent"))
        {
            return "WINDOWS UPDATE";
        }

        // This group is checked before the application, security and network groups, so any source
        // that also fits one of those is still filed as a driver or service event.
        if (ContainsAny(source,
                "DriverFrameworks", "Kernel-PnP", "UserPnp", "Driver", "Service Control Manager"))
        {
            return "TREIBER / DIENST";
        }

        if (ContainsAny(source,
                "Application Error", "Application Hang", ".NET Runtime", "Windows Error Reporting"))
        {
            return "ANWENDUNG";
        }

        // A source that fits both this group and one of the earlier groups keeps the earlier
        // group's category.
        if (ContainsAny(source,
                "Defender", "Security", "Windows Defender", "SecurityCenter"))
        {
            return "SICHERHEIT";
        }

        if (ContainsAny(source,
                "DNS", "Tcpip", "Dhcp", "NetworkProfile", "NlaSvc"))
        {
            return "NETZWERK";
        }

        // Any source that matches none of the keyword groups, including an empty one, ends up
        // here.
        return "WINDOWS SYSTEM";
    }
}
