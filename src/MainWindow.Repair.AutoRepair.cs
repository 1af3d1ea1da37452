/*
 * Plans and runs elevated repair commands from an event-log analysis, builds styled controls for
 * the repair center, and holds the window's startup, page navigation and full-check flow.
 * StartAutomaticRepair asks for confirmation, analyzes events on a worker thread, and turns the
 * result into an ordered list of RepairAction through BuildRepairPlan. It then runs each action
 * through RunElevatedCommand, which launches cmd.exe with the runas verb and waits for it. The
 * constructor builds the window only when the process is in the Administrators role, relaunching
 * itself elevated if it can. Navigation keeps exactly one page visible and one menu button
 * highlighted, and RunFullCheck steps a progress bar through the individual load and check calls.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCGuard.App
{
    public partial class MainWindow
    {
        // ========================================
        // Automatische sichere Fehlerbehebung
        // ========================================

        private List<RepairAction> BuildRepairPlan(EventDiagnosticResult result)
        {
            // Maps the analysis result to at most four actions, always in the order SYSTEM,
            // UPDATE, NETWORK, DRIVER, which is also the order StartAutomaticRepair runs them in.
            // Category checks are exact, case-sensitive string comparisons against fixed labels.
            List<RepairAction> actions = new List<RepairAction>();

            // Entries in either the system category or the hardware/storage category lead to the
            // same system-file repair.
            bool hasSystemIssues = result.Entries.Any(entry =>
                entry.Category == "WINDOWS SYSTEM" ||
                entry.Category == "HARDWARE / SPEICHER");

            bool hasUpdateIssues = result.Entries.Any(entry =>
                entry.Category == "WINDOWS UPDATE");

            bool hasNetworkIssues = result.Entries.Any(entry =>
                entry.Category == "NETZWERK");

            bool hasDriverIssues = result.Entries.Any(entry =>
                entry.Category == "TREIBER / DIENST");

            // ErrorCount alone is enough to add SYSTEM. A result with no categorized entries but
            // ErrorCount 2 still yields one SYSTEM action, while empty Entries with ErrorCount 0
            // yields an empty plan.
            if (hasSystemIssues || result.ErrorCount > 0)
            {
                actions.Add(new RepairAction
                {
                    Id = "SYSTEM",
                    Title = "Windows-Systemdateien reparieren",
                    Description = "DISM /RestoreHealth und anschließend SFC /scannow ausführen.",
                    Command = "DISM.exe /Online /Cleanup-Image /RestoreHealth"
                });
            }

            if (hasUpdateIssues)
            {
                actions.Add(new RepairAction
                {
                    Id = "UPDATE",
                    Title = "Windows-Update-Dienste prüfen",
                    Description = "Relevante Windows-Update-Dienste prüfen und bei Bedarf neu starten.",
                    Command = "Update-Dienste"
                });
            }

            // A result whose only entry is NETZWERK and whose ErrorCount is 0 produces just this
            // NETWORK action.
            if (hasNetworkIssues)
            {
                actions.Add(new RepairAction
                {
                    Id = "NETWORK",
                    Title = "Netzwerkverbindung reparieren",
                    Description = "DNS-Cache leeren und Winsock zurücksetzen.",
                    Command = "DNS / Winsock"
                });
            }

            if (hasDriverIssues)
            {
                // DRIVER carries an empty Command; in StartAutomaticRepair it only produces log
                // text and starts no process.
                actions.Add(new RepairAction
                {
                    Id = "DRIVER",
                    Title = "Treiberproblem weiter untersuchen",
                    Description = "PC Guard installiert nicht automatisch irgendeinen Treiber. Zuerst wird eine technische Prüfung empfohlen.",
                    Command = ""
                });
            }

            return actions;
        }

        /// <summary>
        /// Runs everything except the event analysis and the elevated commands on the UI thread and
        /// returns a Task so callers can await it. The direct writes to status text, button and log
        /// box depend on continuing on the WPF dispatcher after each await.
        /// </summary>
        private async Task StartAutomaticRepair()
        {
            // Returns before any prompt is shown when the repair center's status text or button is
            // null.
            if (repairStatusText == null || autoRepairButton == null)
            {
                return;
            }

            MessageBoxResult confirmation = MessageBox.Show(
                "PC Guard wird jetzt die erkannten sicheren Reparaturmaßnahmen ausführen.\r\n\r\n" +
                "Dabei können Windows-Systemdateien repariert, Dienste neu gestartet und Netzwerkkomponenten zurückgesetzt werden.\r\n\r\n" +
                "Möchtest du fortfahren?",
                "PC Guard – Automatische Fehlerbehebung",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes leaves without touching the button or status text.
            if (confirmation != MessageBoxResult.Yes)
            {
                return;
            }

            // The button is disabled before the first await, so a second click cannot start a
            // parallel run. The finally block re-enables it on every exit path, including the
            // early return when nothing needs repair.
            autoRepairButton.IsEnabled = false;
            repairStatusText.Text = "Automatische Fehlerbehebung läuft...";
            repairStatusText.Foreground = BlueBrush;

            // The log is built in memory and written to repairLogText only on one of three exits:
            // nothing to do, finished, or exception. Nothing appears in the log box while commands
            // are running.
            StringBuilder log = new StringBuilder();
            log.AppendLine("PC GUARD – AUTOMATISCHE FEHLERBEHEBUNG");
            log.AppendLine("==============================================");
            log.AppendLine();
            log.AppendLine($"Start: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            log.AppendLine();

            try
            {
                // The analysis runs on a thread-pool thread; the continuation returns to the
                // dispatcher, where BuildRepairPlan and all later UI writes run.
                EventDiagnosticResult eventResult = await Task.Run(() => AnalyzeWindowsEvents());
                List<RepairAction> actions = BuildRepairPlan(eventResult);

                // An empty plan ends the run with a green status and a log holding only the header
                // and start time.
                if (actions.Count == 0)
                {
                    log.AppendLine("Keine automatische Reparatur erforderlich.");
                    repairStatusText.Text = "Keine automatische Reparatur erforderlich.";
                    repairStatusText.Foreground = GreenBrush;

                    if (repairLogText != null)
                    {
                        repairLogText.Text = log.ToString();
                    }

                    return;
                }

                // Actions run one at a time. Each RunElevatedCommand call waits on a pool thread
                // until its cmd process exits, so the window stays responsive for the full length
                // of DISM, SFC and the other commands while the button stays disabled.
                foreach (RepairAction action in actions)
                {
                    log.AppendLine($"[{DateTime.Now:HH:mm:ss}] {action.Title}");
                    log.AppendLine(action.Description);

                    // Dispatch is by Id; the command lines actually run are written out in each
                    // branch, so editing an action's Command text does not change what is
                    // executed.
                    if (action.Id == "SYSTEM")
                    {
                        log.AppendLine("DISM wird ausgeführt...");

                        // SFC runs only when DISM's cmd process both starts and exits with code 0.
                        // A refused elevation, a start failure or a non-zero exit skips SFC.
                        bool dismSucceeded = await Task.Run(() => RunElevatedCommand(
                            "DISM.exe /Online /Cleanup-Image /RestoreHealth"));

                        if (!dismSucceeded)
                        {
                            log.AppendLine("DISM konnte nicht erfolgreich gestartet werden.");
                        }
                        else
                        {
                            log.AppendLine("DISM wurde ausgeführt.");
                            log.AppendLine();

                            log.AppendLine("SFC wird ausgeführt...");

                            bool sfcSucceeded = await Task.Run(() => RunElevatedCommand(
                                "sfc /scannow"));

                            log.AppendLine(sfcSucceeded
                                ? "SFC wurde ausgeführt."
                                : "SFC konnte nicht erfolgreich ausgeführt werden.");
                            log.AppendLine();
                        }
                    }
                    else if (action.Id == "UPDATE")
                    {
                        log.AppendLine("Windows-Update-Dienste werden neu gestartet...");

                        // The four net commands are joined with &, so cmd runs each one even if
                        // the previous one failed, and the exit code RunElevatedCommand sees is
                        // that of the last command.
                        bool servicesRestarted = await Task.Run(() => RunElevatedCommand(
                            "net stop wuauserv & net start wuauserv & net stop bits & net start bits"));

                        log.AppendLine(servicesRestarted
                            ? "Windows-Update-Dienste wurden verarbeitet."
                            : "Windows-Update-Dienste konnten nicht erfolgreich verarbeitet werden.");
                        log.AppendLine();
                    }
                    else if (action.Id == "NETWORK")
                    {
                        log.AppendLine("DNS-Cache wird geleert...");

                        // Flushing DNS and resetting Winsock use two separate elevated cmd
                        // processes, each waited for in turn.
                        bool dnsFlushed = await Task.Run(() => RunElevatedCommand("ipconfig /flushdns"));
                        log.AppendLine(dnsFlushed
                            ? "DNS-Cache wurde geleert."
                            : "DNS-Cache konnte nicht geleert werden.");

                        log.AppendLine("Winsock wird zurückgesetzt...");
                        bool winsockReset = await Task.Run(() => RunElevatedCommand("netsh winsock reset"));
                        log.AppendLine(winsockReset
                            ? "Winsock wurde zurückgesetzt."
                            : "Winsock konnte nicht zurückgesetzt werden.");

                        log.AppendLine("Hinweis: Ein Neustart kann erforderlich sein.");
                        log.AppendLine();
                    }
                    else if (action.Id == "DRIVER")
                    {
                        log.AppendLine("Kein automatischer Treiberwechsel durchgeführt.");
                        log.AppendLine("PC Guard vermeidet die automatische Installation eines nicht verifizierten Treibers.");
                        log.AppendLine();
                    }
                }

                log.AppendLine("==============================================");
                log.AppendLine($"Ende: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
                log.AppendLine();
                log.AppendLine("Reparaturmaßnahmen abgeschlossen.");
                log.AppendLine("Es wird empfohlen, die Windows-Ereignisse anschließend erneut zu analysieren.");

                // repairLogText is checked on its own because it may be null even when the status
                // text and button exist; the run completes either way.
                if (repairLogText != null)
                {
                    repairLogText.Text = log.ToString();
                }

                repairStatusText.Text = "Reparaturmaßnahmen abgeschlossen. Bitte anschließend erneut analysieren.";
                repairStatusText.Foreground = GreenBrush;

                // LogEnhancement gets a one-line summary, separate from the detailed text shown in
                // repairLogText.
                LogEnhancement("Automatische Fehlerbehebung abgeschlossen.");
            }
            catch (Exception ex)
            {
                log.AppendLine();
                log.AppendLine("FEHLER:");
                log.AppendLine(ex.Message);

                if (repairLogText != null)
                {
                    repairLogText.Text = log.ToString();
                }

                repairStatusText.Text = "Die automatische Fehlerbehebung wurde mit einem Fehler beendet.";
                repairStatusText.Foreground = RedBrush;

                LogEnhancement("Fehler bei automatischer Fehlerbehebung: " + ex.Message);
            }
            finally
            {
                autoRepairButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Starts cmd.exe with /c and the given command line through the shell using the runas
        /// verb, which requests elevation, then blocks the calling thread until that process ends.
        /// Returns true only for exit code 0. A null process, a refused elevation prompt or any
        /// other exception yields false instead of propagating.
        /// </summary>
        private bool RunElevatedCommand(string command)
        {
            try
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();

                startInfo.FileName = "cmd.exe";
                startInfo.Arguments = "/c " + command;
                // runas is honoured only with UseShellExecute set to true, which also rules out
                // redirecting output, so the console window is shown to the user instead.
                startInfo.UseShellExecute = true;
                startInfo.Verb = "runas";
                startInfo.WindowStyle = ProcessWindowStyle.Normal;

                using (Process? process = Process.Start(startInfo))
                {
                    // Process.Start can return null when the shell starts no new process; that
                    // counts as failure.
                    if (process == null)
                    {
                        return false;
                    }

                    process.WaitForExit();

                    return process.ExitCode == 0;
                }
            }
            catch
            {
                return false;
            }
        }

        // ========================================
        // Repair-Center UI-Helfer
        // ========================================

        private Border CreateRepairCard()
        {
            // Returns an empty rounded card for the caller to fill via Child. The bottom margin of
            // 18 spaces stacked cards apart, and each call creates its own brush.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(18, 30, 52)),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(24),
                Margin = new Thickness(0, 0, 0, 18)
            };
        }

        private TextBlock CreateRepairTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                Foreground = Brushes.White,
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Margin = new Thickness(0, 0, 0, 5)
            };
        }

        private Button CreateRepairButton(
            string text,
            RoutedEventHandler? click = null,
            bool enabled = true)
        {
            // The cursor depends on the same flag: a hand for enabled buttons, an arrow for
            // disabled ones.
            Button button = new Button
            {
                Content = text,
                Height = 42,
                Margin = new Thickness(0, 8, 0, 0),
                HorizontalContentAlignment = HorizontalAlignment.Center,
                VerticalContentAlignment = VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = Brushes.White,
                BorderThickness = new Thickness(0),
                Cursor = enabled ? System.Windows.Input.Cursors.Hand : System.Windows.Input.Cursors.Arrow,
                IsEnabled = enabled
            };

            // Enabled buttons get the same blue as BlueBrush plus hover handlers that swap in a
            // lighter blue and restore it, allocating a new brush on each event. Disabled buttons
            // get fixed grey colours and no hover handlers.
            if (enabled)
            {
                button.Background = new SolidColorBrush(Color.FromRgb(40, 100, 232));

                button.MouseEnter += (s, e) =>
                    button.Background = new SolidColorBrush(Color.FromRgb(55, 115, 245));

                button.MouseLeave += (s, e) =>
                    button.Background = new SolidColorBrush(Color.FromRgb(40, 100, 232));
            }
            else
            {
                button.Background = new SolidColorBrush(Color.FromRgb(37, 50, 74));
                button.Foreground = new SolidColorBrush(Color.FromRgb(127, 140, 163));
            }

            // The handler is attached even to a disabled button. WPF raises no Click while
            // IsEnabled is false, so it takes effect only if the button is enabled later.
            if (click != null)
            {
                button.Click += click;
            }

            return button;
        }

        private StackPanel CreateRepairAction(
            string category,
            string title,
            string description)
        {
            // Stacks category, title and description in that order with 8 units above and below
            // the group; only the description wraps.
            StackPanel panel = new StackPanel
            {
                Margin = new Thickness(0, 8, 0, 8)
            };

            TextBlock categoryText = new TextBlock
            {
                Text = category,
                Foreground = new SolidColorBrush(Color.FromRgb(121, 178, 255)),
                FontSize = 10,
                FontWeight = FontWeights.Bold
            };

            TextBlock titleText = new TextBlock
            {
                Text = title,
                Foreground = Brushes.White,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold
            };

            TextBlock descriptionText = new TextBlock
            {
                Text = description,
                Foreground = new SolidColorBrush(Color.FromRgb(150, 174, 210)),
                FontSize = 11,
                TextWrapping = TextWrapping.Wrap
            };

            panel.Children.Add(categoryText);
            panel.Children.Add(titleText);
            panel.Children.Add(descriptionText);

            return panel;
        }

        // ========================================
        // Seitensteuerung
        // ========================================

        private void HideAllPages()
        {
            // Collapsed rather than Hidden, so inactive pages take no layout space. The repair
            // center page is a field that can be null and is checked; the other pages are used
            // without a check.
            DashboardPage.Visibility = Visibility.Collapsed;
            SystemPage.Visibility = Visibility.Collapsed;
            SecurityPage.Visibility = Visibility.Collapsed;
            UpdatesPage.Visibility = Visibility.Collapsed;
            DriversPage.Visibility = Visibility.Collapsed;
            MaintenancePage.Visibility = Visibility.Collapsed;
            NetworkPage.Visibility = Visibility.Collapsed;
            ReportPage.Visibility = Visibility.Collapsed;

            if (repairCenterPage != null)
            {
                repairCenterPage.Visibility = Visibility.Collapsed;
            }
        }

        private void ResetNavigationButtons()
        {
            // Clears every menu highlight without marking a new one; SetActiveNavigationButton
            // performs the same resets and then highlights its argument.
            DashboardButton.Background = Brushes.Transparent;
            SystemButton.Background = Brushes.Transparent;
            SecurityButton.Background = Brushes.Transparent;
            UpdatesButton.Background = Brushes.Transparent;
            DriversButton.Background = Brushes.Transparent;
            MaintenanceButton.Background = Brushes.Transparent;
            NetworkButton.Background = Brushes.Transparent;
            ReportButton.Background = Brushes.Transparent;

            if (repairCenterButton != null)
            {
                repairCenterButton.Background = Brushes.Transparent;
            }
        }

        private string ScanHistoryFilePath
        {
            get
            {
                // The path is rebuilt on every access, under the local application data folder as
                // PCGuard\scan-history.json; nothing here creates the folder or the file.
                string folder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "PCGuard");

                return Path.Combine(folder, "scan-history.json");
            }
        }

        private readonly List<string> enhancementLog = new List<string>();

        private string currentLicensePlan = "Free";
        private string currentLicenseStatus = "Active";
        private string currentLicenseRole = "Customer";

        /// <summary>
        /// Shared status and menu brushes, one instance each reused across updates, unlike the
        /// brushes the helpers above create per call.
        /// </summary>
        private readonly SolidColorBrush BlueBrush = new SolidColorBrush(Color.FromRgb(40, 100, 232));
        private readonly SolidColorBrush GreenBrush = new SolidColorBrush(Color.FromRgb(25, 216, 102));
        private readonly SolidColorBrush OrangeBrush = new SolidColorBrush(Color.FromRgb(255, 165, 0));
        private readonly SolidColorBrush RedBrush = new SolidColorBrush(Color.FromRgb(255, 77, 90));
        private readonly SolidColorBrush ActiveMenuBrush = new SolidColorBrush(Color.FromRgb(24, 43, 72));

        /// <summary>
        /// Readonly collections assigned as ItemsSource in the constructor. Code must add, remove
        /// or clear their items rather than replace them, and changes must happen on the UI thread
        /// because bound WPF controls observe them.
        /// </summary>
        private readonly ObservableCollection<UpdateItem> UpdateItems = new ObservableCollection<UpdateItem>();
        private readonly ObservableCollection<NetworkItem> NetworkItems = new ObservableCollection<NetworkItem>();
        private readonly ObservableCollection<ScanHistoryItem> ScanHistoryItems = new ObservableCollection<ScanHistoryItem>();
        private readonly ObservableCollection<DriverItem> DriverItems = new ObservableCollection<DriverItem>();
        private readonly ObservableCollection<DriverUpdateItem> DriverUpdateItems = new ObservableCollection<DriverUpdateItem>();

        /// <summary>
        /// Summary values start as a not-determined text; currentComputer is taken from
        /// Environment.MachineName when the window object is created, and currentUpdateStatus
        /// starts as not checked.
        /// </summary>
        private string currentWindows = "Nicht ermittelt";
        private string currentBuild = "Nicht ermittelt";
        private string currentComputer = Environment.MachineName;
        private string currentProcessor = "Nicht ermittelt";
        private string currentRam = "Nicht ermittelt";
        private string currentGpu = "Nicht ermittelt";
        private string currentMotherboard = "Nicht ermittelt";
        private string currentDrives = "Nicht ermittelt";
        private string currentBios = "Nicht ermittelt";
        private string currentNetwork = "Nicht ermittelt";
        private string currentDefender = "Nicht ermittelt";
        private string currentUpdateStatus = "Nicht geprüft";

        /// <summary>
        /// Checks elevation before InitializeComponent, so a process outside the Administrators
        /// role never builds its controls. If an elevated copy could be started, this process exits
        /// with code 0 and only the new one continues; otherwise the user sees a warning and the
        /// process exits with code 1.
        /// </summary>
        public MainWindow()
        {
            if (!IsRunningElevated())
            {
                if (TryRestartElevated())
                {
                    Environment.Exit(0);
                    return;
                }

                MessageBox.Show(
                    "PC Guard benötigt für Windows-Update-Installationen Administratorrechte.\n\n" +
                    "Bitte die UAC-Abfrage bestätigen und PC Guard erneut starten.",
                    "PC Guard – Administratorrechte erforderlich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                Environment.Exit(1);
                return;
            }

            InitializeComponent();

            // Event wiring and ItemsSource assignments need the named controls, so they follow
            // InitializeComponent.
            CheckPcGuardUpdateButton.Click += CheckPcGuardUpdateButton_Click;

            UpdatesDataGrid.ItemsSource = UpdateItems;
            NetworkDataGrid.ItemsSource = NetworkItems;
            ScanHistoryListBox.ItemsSource = ScanHistoryItems;
            DriversDataGrid.ItemsSource = DriverItems;
            DriverUpdatesDataGrid.ItemsSource = DriverUpdateItems;

            UpdatesDataGrid.MouseDoubleClick += UpdatesDataGrid_MouseDoubleClick;
            UpdatesDataGrid.SelectionChanged += UpdatesDataGrid_SelectionChanged;

            // Data loading is deferred to the Loaded event rather than done in the constructor.
            Loaded += MainWindow_Loaded;
        }

        /// <summary>
        /// Any failure to read the current identity counts as not elevated, which sends the
        /// constructor into the relaunch path.
        /// </summary>
        private bool IsRunningElevated()
        {
            try
            {
                using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
                {
                    WindowsPrincipal principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Relaunches the same executable with the runas verb and the original arguments, returning
        /// true as soon as the process has been started, without waiting for it. A missing process
        /// path, a Win32Exception with native error 1223 and any other exception all return false.
        /// </summary>
        private bool TryRestartElevated()
        {
            try
            {
                string? executablePath = Environment.ProcessPath;

                if (string.IsNullOrWhiteSpace(executablePath))
                {
                    return false;
                }

                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = executablePath,
                    UseShellExecute = true,
                    Verb = "runas",
                    WorkingDirectory = AppContext.BaseDirectory
                };

                // GetCommandLineArgs puts the program path first, so Skip(1) passes on only the
                // user arguments, each requoted. For arguments app, --scan and C:\My Dir the
                // string becomes --scan "C:\My Dir".
                string[] arguments = Environment.GetCommandLineArgs();

                if (arguments.Length > 1)
                {
                    startInfo.Arguments = string.Join(" ", arguments.Skip(1).Select(QuoteCommandLineArgument));
                }

                Process.Start(startInfo);
                return true;
            }
            catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
            {
                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Quotes only when needed. An empty value gives a pair of quote characters, text without
        /// whitespace or quotes is returned unchanged, and anything else is wrapped in quotes with
        /// a backslash before each inner quote, so a"b becomes "a\"b".
        /// </summary>
        private string QuoteCommandLineArgument(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return "\"\"";
            }

            if (!value.Any(char.IsWhiteSpace) && !value.Contains('"'))
            {
                return value;
            }

            return "\"" + value.Replace("\"", "\\\"") + "\"";
        }

        /// <summary>
        /// Shows the dashboard first, then runs the Windows, hardware, drive, network, scan-history
        /// and version loads one after another on the UI thread.
        /// </summary>
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            ShowPage(DashboardPage);
            SetActiveNavigationButton(DashboardButton);

            StatusText.Text = "Bereit";
            StatusText.Foreground = GreenBrush;

            LoadWindowsInformation();
            LoadHardwareInformation();
            LoadDriveInformation();
            LoadNetworkInformation();
            LoadScanHistory();
            UpdateDisplayedVersion();

            // The returned task is not awaited, so the Loaded handler finishes without waiting for
            // the update check.
            AppUpdater.CheckForUpdatesAsync(false);
        }

        private void UpdateDisplayedVersion()
        {
            try
            {
                // The revision is dropped from the display. A Build of -1, which Version reports
                // when only two parts were set, is shown as 0, so 2.3 becomes Version 2.3.0.
                Version? version = Assembly.GetEntryAssembly()?.GetName().Version;

                if (version == null)
                {
                    CurrentVersionText.Text = "Version unbekannt";
                    return;
                }

                int build = version.Build < 0 ? 0 : version.Build;
                CurrentVersionText.Text = $"Version {version.Major}.{version.Minor}.{build}";
            }
            catch
            {
                CurrentVersionText.Text = "Version unbekannt";
            }
        }

        private void DashboardButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(DashboardPage);
            SetActiveNavigationButton(DashboardButton);

            PageTitle.Text = "Dashboard";
            PageSubtitle.Text = "PC Guard – Systemüberwachung und Diagnose.";
        }

        private void SystemButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(SystemPage);
            SetActiveNavigationButton(SystemButton);

            // Besides switching pages, copies the system information onto the system page on every
            // visit.
            CopySystemInformationToSystemPage();
        }

        private void SecurityButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(SecurityPage);
            SetActiveNavigationButton(SecurityButton);

            PageTitle.Text = "Sicherheit";
            PageSubtitle.Text = "Windows Defender und Sicherheitsstatus.";
        }

        private void UpdatesButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(UpdatesPage);
            SetActiveNavigationButton(UpdatesButton);
        }

        private void DriversButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(DriversPage);
            SetActiveNavigationButton(DriversButton);
        }

        private void MaintenanceButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(MaintenancePage);
            SetActiveNavigationButton(MaintenanceButton);
        }

        private void NetworkButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(NetworkPage);
            SetActiveNavigationButton(NetworkButton);
        }

        private void ReportButton_Click(object sender, RoutedEventArgs e)
        {
            ShowPage(ReportPage);
            SetActiveNavigationButton(ReportButton);
        }

        /// <summary>
        /// Hiding all pages first means exactly one page is visible afterwards:
        /// ShowPage(NetworkPage) collapses all eight pages and the repair center page, then makes
        /// NetworkPage visible.
        /// </summary>
        private void ShowPage(UIElement page)
        {
            HideAllPages();
            page.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Every menu button is reset to transparent before the active one gets ActiveMenuBrush, so
        /// exactly one stays highlighted, including when the repair center button is passed.
        /// </summary>
        private void SetActiveNavigationButton(Button activeButton)
        {
            DashboardButton.Background = Brushes.Transparent;
            SystemButton.Background = Brushes.Transparent;
            SecurityButton.Background = Brushes.Transparent;
            UpdatesButton.Background = Brushes.Transparent;
            DriversButton.Background = Brushes.Transparent;
            MaintenanceButton.Background = Brushes.Transparent;
            NetworkButton.Background = Brushes.Transparent;
            ReportButton.Background = Brushes.Transparent;

            if (repairCenterButton != null)
            {
                repairCenterButton.Background = Brushes.Transparent;
            }

            activeButton.Background = ActiveMenuBrush;
        }

        /// <summary>
        /// async void because it is an event handler, so every exception from RunFullCheck must be
        /// caught here. The button is re-enabled in finally, and on failure the progress card stays
        /// visible at the last value reached.
        /// </summary>
        private async void StartCheckButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                StartCheckButton.IsEnabled = false;
                ProgressCard.Visibility = Visibility.Visible;

                StatusText.Text = "Prüfung läuft...";
                StatusText.Foreground = BlueBrush;
                StatusDescription.Text = "PC Guard führt eine grundlegende Systemdiagnose durch.";

                await RunFullCheck();

                StatusText.Text = "Prüfung abgeschlossen";
                StatusText.Foreground = GreenBrush;
                StatusDescription.Text = "Die grundlegende Systemprüfung wurde abgeschlossen.";

                ProgressText.Text = "Prüfung abgeschlossen";
                ScanProgress.Value = 100;
            }
            catch (Exception ex)
            {
                StatusText.Text = "Fehler";
                StatusText.Foreground = RedBrush;
                StatusDescription.Text = "Bei der Prüfung ist ein Fehler aufgetreten: " + ex.Message;
            }
            finally
            {
                StartCheckButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Each step sets the bar and text, then awaits a 250 ms delay that lets the dispatcher
        /// render the new text before the following synchronous load call occupies the UI thread.
        /// The seven delays add at least 1.75 seconds.
        /// </summary>
        private async Task RunFullCheck()
        {
            ScanProgress.Value = 5;
            ProgressText.Text = "Windows-Informationen werden ermittelt...";
            await Task.Delay(250);
            LoadWindowsInformation();

            ScanProgress.Value = 20;
            ProgressText.Text = "Hardware wird analysiert...";
            await Task.Delay(250);
            LoadHardwareInformation();

            ScanProgress.Value = 40;
            ProgressText.Text = "Laufwerke werden geprüft...";
            await Task.Delay(250);
            LoadDriveInformation();

            ScanProgress.Value = 55;
            ProgressText.Text = "Netzwerk wird geprüft...";
            await Task.Delay(250);
            LoadNetworkInformation();

            ScanProgress.Value = 65;
            ProgressText.Text = "Treiber und Geräte werden geprüft...";
            await Task.Delay(250);
            // The driver check is the only step that is itself awaited; the other checks run
            // synchronously on the UI thread.
            await RunDriverCheckAsync();

            ScanProgress.Value = 78;
            ProgressText.Text = "Windows Defender wird geprüft...";
            await Task.Delay(250);
            LoadDefenderInformation();

            ScanProgress.Value = 88;
            ProgressText.Text = "Windows Update Dienst wird geprüft...";
            await Task.Delay(250);
            CheckUpdateService();

            // The bar reaches 100 here, and StartCheckButton_Click sets it to 100 again only after
            // this method returns without an exception.
            ScanProgress.Value = 100;
            ProgressText.Text = "Alle grundlegenden Prüfungen abgeschlossen.";
        }
    }
}
