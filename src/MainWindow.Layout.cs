/*
 * Builds the main window's whole interface in code and defines the small data types that the
 * health checks and the account service exchange. InitializeComponent first attaches click
 * handlers to the field controls, then stacks those controls into one vertical panel per page. It
 * places the navigation column beside a single grid cell that holds every page, with only the
 * dashboard visible at start. The nested classes either gather check results (counts, messages,
 * event log entries) or are shapes that System.Text.Json fills from the service's JSON replies.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;

namespace PCGuard.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Navigation buttons and version controls; InitializeComponent puts all of these into the
        /// left column, in this order.
        /// </summary>
        private Button DashboardButton = new Button { Content = "⌂   Dashboard" };
        private Button SystemButton = new Button { Content = "▥   System" };
        private Button SecurityButton = new Button { Content = "⛨   Sicherheit" };
        private Button UpdatesButton = new Button { Content = "⟳   Updates" };
        private Button DriversButton = new Button { Content = "⚙   Treiber" };
        private Button MaintenanceButton = new Button { Content = "✚   Wartung" };
        private Button NetworkButton = new Button { Content = "⇄   Netzwerk" };
        private Button ReportButton = new Button { Content = "☰   Bericht" };
        private TextBlock CurrentVersionText = new TextBlock();
        private Button CheckPcGuardUpdateButton = new Button { Content = "NACH NEUER VERSION SUCHEN" };

        /// <summary>
        /// Dashboard controls, including the progress card and the summary text blocks; every
        /// control here lives only on the dashboard page.
        /// </summary>
        private ScrollViewer DashboardPage = new ScrollViewer();
        private TextBlock PageTitle = new TextBlock();
        private TextBlock PageSubtitle = new TextBlock();
        private TextBlock StatusText = new TextBlock();
        private TextBlock StatusDescription = new TextBlock();
        private Button StartCheckButton = new Button { Content = "PRÜFUNG STARTEN" };
        private Border ProgressCard = new Border();
        private TextBlock ProgressText = new TextBlock();
        private ProgressBar ScanProgress = new ProgressBar();
        private TextBlock SecurityStatusText = new TextBlock();
        private Button SecurityCheckButton = new Button { Content = "SICHERHEIT PRÜFEN" };
        private TextBlock UpdateStatusText = new TextBlock();
        private Button UpdateCheckButton = new Button { Content = "UPDATES PRÜFEN" };
        private TextBlock SystemStatusText = new TextBlock();
        private Button SystemCheckButton = new Button { Content = "SYSTEM PRÜFEN" };
        private TextBlock WindowsVersionText = new TextBlock();
        private TextBlock ComputerNameText = new TextBlock();
        private TextBlock ProcessorText = new TextBlock();
        private TextBlock RamText = new TextBlock();
        private TextBlock GpuText = new TextBlock();
        private TextBlock MotherboardText = new TextBlock();
        private TextBlock DrivesText = new TextBlock();
        private TextBlock BiosText = new TextBlock();
        private TextBlock NetworkText = new TextBlock();
        private TextBlock BuildText = new TextBlock();
        private TextBlock DefenderText = new TextBlock();

        /// <summary>
        /// System page text blocks; they are separate instances from the dashboard's
        /// WindowsVersionText, ProcessorText and similar blocks, because one WPF element can have
        /// only one parent.
        /// </summary>
        private ScrollViewer SystemPage = new ScrollViewer();
        private TextBlock SystemWindowsText = new TextBlock();
        private TextBlock SystemBuildText = new TextBlock();
        private TextBlock SystemProcessorText = new TextBlock();
        private TextBlock SystemRamText = new TextBlock();
        private TextBlock SystemGpuText = new TextBlock();
        private TextBlock SystemMotherboardText = new TextBlock();
        private TextBlock SystemBiosText = new TextBlock();
        private TextBlock SystemDrivesText = new TextBlock();

        /// <summary>
        /// Security page controls for the scan buttons, the last scan figures, the scan history and
        /// the Defender status lines.
        /// </summary>
        private ScrollViewer SecurityPage = new ScrollViewer();
        private TextBlock SecurityPageStatusText = new TextBlock();
        private TextBlock SecurityPageDescriptionText = new TextBlock();
        private TextBlock SecurityScanStatusText = new TextBlock();
        private ProgressBar SecurityScanProgressBar = new ProgressBar();
        private Button QuickVirusScanButton = new Button { Content = "SCHNELLÜBERPRÜFUNG STARTEN" };
        private Button FullVirusScanButton = new Button { Content = "VOLLSTÄNDIGE ÜBERPRÜFUNG STARTEN" };
        private TextBlock SecurityLastScanResultText = new TextBlock();
        private TextBlock SecurityThreatCountText = new TextBlock();
        private TextBlock SecurityRemediatedCountText = new TextBlock();
        private TextBlock SecurityLastScanDateText = new TextBlock();
        private TextBlock SecurityFilesScannedText = new TextBlock();
        private TextBlock SecurityScanDurationText = new TextBlock();
        private ListBox ScanHistoryListBox = new ListBox();
        private TextBlock DefenderServiceText = new TextBlock();
        private TextBlock DefenderAntivirusText = new TextBlock();
        private TextBlock DefenderRealtimeText = new TextBlock();
        private TextBlock DefenderSignatureText = new TextBlock();
        private TextBlock DefenderQuickScanText = new TextBlock();
        private TextBlock DefenderFullScanText = new TextBlock();
        private Button CustomVirusScanButton = new Button { Content = "DATEIEN ÜBERPRÜFEN" };
        private Button DefenderUpdateButton = new Button { Content = "SICHERHEITSINTELLIGENZ AKTUALISIEREN" };

        /// <summary>
        /// Updates page controls, with a DataGrid for the update list.
        /// </summary>
        private ScrollViewer UpdatesPage = new ScrollViewer();
        private TextBlock UpdateMainStatusText = new TextBlock();
        private TextBlock UpdateDescriptionText = new TextBlock();
        private Button SearchUpdatesButton = new Button { Content = "NACH UPDATES SUCHEN" };
        private TextBlock UpdateCountText = new TextBlock();
        private TextBlock UpdateSizeText = new TextBlock();
        private TextBlock UpdateServiceText = new TextBlock();
        private DataGrid UpdatesDataGrid = new DataGrid();
        private TextBlock UpdateListFooterText = new TextBlock();

        /// <summary>
        /// Drivers page controls; DriversDataGrid and DriverUpdatesDataGrid are two separate grids
        /// on the same page.
        /// </summary>
        private ScrollViewer DriversPage = new ScrollViewer();
        private TextBlock DriverMainStatusText = new TextBlock();
        private TextBlock DriverDescriptionText = new TextBlock();
        private Button SearchDriversButton = new Button { Content = "TREIBER PRÜFEN" };
        private TextBlock DriverDeviceCountText = new TextBlock();
        private TextBlock DriverProblemCountText = new TextBlock();
        private TextBlock DriverUpdateCountText = new TextBlock();
        private DataGrid DriversDataGrid = new DataGrid();
        private DataGrid DriverUpdatesDataGrid = new DataGrid();
        private TextBlock DriverListFooterText = new TextBlock();

        /// <summary>
        /// Maintenance page text blocks; the scan button for this page has no field and is made in
        /// InitializeComponent.
        /// </summary>
        private ScrollViewer MaintenancePage = new ScrollViewer();
        private TextBlock MaintenanceStatusText = new TextBlock();
        private TextBlock MaintenanceDescriptionText = new TextBlock();
        private TextBlock UserTempText = new TextBlock();
        private TextBlock WindowsTempText = new TextBlock();
        private TextBlock MaintenanceFreeSpaceText = new TextBlock();

        /// <summary>
        /// Network page controls; the check button is made in InitializeComponent and has no field.
        /// </summary>
        private ScrollViewer NetworkPage = new ScrollViewer();
        private TextBlock NetworkStatusText = new TextBlock();
        private TextBlock NetworkDescriptionText = new TextBlock();
        private TextBlock NetworkAdapterCountText = new TextBlock();
        private TextBlock NetworkInternetText = new TextBlock();
        private TextBlock NetworkPingText = new TextBlock();
        private DataGrid NetworkDataGrid = new DataGrid();

        /// <summary>
        /// Report page controls; ReportPreviewTextBox holds the report text preview.
        /// </summary>
        private ScrollViewer ReportPage = new ScrollViewer();
        private TextBlock ReportStatusText = new TextBlock();
        private TextBlock ReportDescriptionText = new TextBlock();
        private TextBox ReportPreviewTextBox = new TextBox();

        /// <summary>
        /// Handlers are attached before any layout is built. Each field control is added to exactly
        /// one panel, because a second Add would throw once the control already has a parent. Pages
        /// that need the same action as a dashboard button get a fresh button from
        /// CreateLayoutButton wired to the same handler; for example, SystemCheckButton_Click runs
        /// from both the dashboard and the System page. All eight pages share one Grid cell and are
        /// collapsed except DashboardPage, so switching pages only means changing Visibility.
        /// Column 0 sizes to the navigation and column 1 takes the rest.
        /// </summary>
        private void InitializeComponent()
        {
            DashboardButton.Click += DashboardButton_Click;
            SystemButton.Click += SystemButton_Click;
            SecurityButton.Click += SecurityButton_Click;
            UpdatesButton.Click += UpdatesButton_Click;
            DriversButton.Click += DriversButton_Click;
            MaintenanceButton.Click += MaintenanceButton_Click;
            NetworkButton.Click += NetworkButton_Click;
            ReportButton.Click += ReportButton_Click;
            StartCheckButton.Click += StartCheckButton_Click;
            SecurityCheckButton.Click += SecurityCheckButton_Click;
            UpdateCheckButton.Click += UpdateCheckButton_Click;
            SystemCheckButton.Click += SystemCheckButton_Click;
            QuickVirusScanButton.Click += QuickVirusScanButton_Click;
            FullVirusScanButton.Click += FullVirusScanButton_Click;
            CustomVirusScanButton.Click += CustomVirusScanButton_Click;
            DefenderUpdateButton.Click += DefenderUpdateButton_Click;
            SearchUpdatesButton.Click += SearchUpdatesButton_Click;
            SearchDriversButton.Click += SearchDriversButton_Click;

            // The menu entries share the style of the entries that the licence, repair and legal
            // pages add to the same column later.
            Style menuButtonStyle = (Style)FindResource("MenuButtonStyle");
            foreach (Button menuButton in new[] { DashboardButton, SystemButton, SecurityButton, UpdatesButton, DriversButton, MaintenanceButton, NetworkButton, ReportButton })
            {
                menuButton.Style = menuButtonStyle;
            }

            StackPanel navigation = CreateLayoutPanel(
                DashboardButton, SystemButton, SecurityButton, UpdatesButton,
                DriversButton, MaintenanceButton, NetworkButton, ReportButton,
                CurrentVersionText, CheckPcGuardUpdateButton);

            ProgressCard.Child = CreateLayoutPanel(ProgressText, ScanProgress);

            DashboardPage.Content = CreateLayoutPanel(
                PageTitle, PageSubtitle, StatusText, StatusDescription, StartCheckButton,
                ProgressCard,
                SecurityStatusText, SecurityCheckButton,
                UpdateStatusText, UpdateCheckButton,
                SystemStatusText, SystemCheckButton,
                WindowsVersionText, ComputerNameText, ProcessorText, RamText, GpuText,
                MotherboardText, DrivesText, BiosText, NetworkText, BuildText, DefenderText);

            SystemPage.Content = CreateLayoutPanel(
                SystemWindowsText, SystemBuildText, SystemProcessorText, SystemRamText,
                SystemGpuText, SystemMotherboardText, SystemBiosText, SystemDrivesText,
                CreateLayoutButton("SYSTEMINFORMATIONEN AKTUALISIEREN", SystemCheckButton_Click));

            SecurityPage.Content = CreateLayoutPanel(
                SecurityPageStatusText, SecurityPageDescriptionText,
                CreateLayoutButton("DEFENDER-STATUS PRÜFEN", SecurityCheckButton_Click),
                SecurityScanStatusText, SecurityScanProgressBar,
                QuickVirusScanButton, FullVirusScanButton,
                SecurityLastScanResultText, SecurityThreatCountText, SecurityRemediatedCountText,
                SecurityLastScanDateText, SecurityFilesScannedText, SecurityScanDurationText,
                ScanHistoryListBox,
                DefenderServiceText, DefenderAntivirusText, DefenderRealtimeText,
                DefenderSignatureText, DefenderQuickScanText, DefenderFullScanText,
                CustomVirusScanButton, DefenderUpdateButton);

            UpdatesPage.Content = CreateLayoutPanel(
                UpdateMainStatusText, UpdateDescriptionText, SearchUpdatesButton,
                UpdateCountText, UpdateSizeText, UpdateServiceText,
                CreateLayoutButton("UPDATE-LISTE AKTUALISIEREN", SearchUpdatesButton_Click),
                UpdatesDataGrid, UpdateListFooterText);

            DriversPage.Content = CreateLayoutPanel(
                DriverMainStatusText, DriverDescriptionText, SearchDriversButton,
                DriverDeviceCountText, DriverProblemCountText, DriverUpdateCountText,
                DriversDataGrid,
                CreateLayoutButton("TREIBERLISTE AKTUALISIEREN", SearchDriversButton_Click),
                DriverUpdatesDataGrid, DriverListFooterText);

            MaintenancePage.Content = CreateLayoutPanel(
                MaintenanceStatusText, MaintenanceDescriptionText,
                CreateLayoutButton("TEMPORÄRE DATEIEN ANALYSIEREN", MaintenanceScanButton_Click),
                UserTempText, WindowsTempText, MaintenanceFreeSpaceText);

            NetworkPage.Content = CreateLayoutPanel(
                NetworkStatusText, NetworkDescriptionText,
                CreateLayoutButton("NETZWERK PRÜFEN", NetworkCheckButton_Click),
                NetworkAdapterCountText, NetworkInternetText, NetworkPingText,
                NetworkDataGrid);

            ReportPage.Content = CreateLayoutPanel(
                ReportStatusText, ReportDescriptionText,
                CreateLayoutButton("BERICHT ERSTELLEN", CreateReportButton_Click),
                ReportPreviewTextBox);

            Grid pages = new Grid();
            foreach (ScrollViewer page in new[] { DashboardPage, SystemPage, SecurityPage, UpdatesPage, DriversPage, MaintenancePage, NetworkPage, ReportPage })
            {
                page.Visibility = page == DashboardPage ? Visibility.Visible : Visibility.Collapsed;
                pages.Children.Add(page);
            }

            Grid root = new Grid();
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Grid.SetColumn(navigation, 0);
            Grid.SetColumn(pages, 1);
            root.Children.Add(navigation);
            root.Children.Add(pages);

            Content = root;
        }

        /// <summary>
        /// Returns a StackPanel with the default vertical orientation and the children in argument
        /// order, so the argument order is the on-screen order from top to bottom. If a child
        /// already has a parent, Children.Add throws, so no element may be passed to two calls.
        /// </summary>
        private static StackPanel CreateLayoutPanel(params UIElement[] children)
        {
            StackPanel panel = new StackPanel();
            foreach (UIElement child in children)
            {
                panel.Children.Add(child);
            }

            return panel;
        }

        /// <summary>
        /// Builds an unnamed button whose only behaviour is the given handler. No field refers to
        /// it, so after InitializeComponent it can be reached only through the visual tree.
        /// </summary>
        private static Button CreateLayoutButton(string caption, RoutedEventHandler handler)
        {
            Button button = new Button { Content = caption };
            button.Click += handler;
            return button;
        }

        /// <summary>
        /// One shared static client serves every request made through it. The 20 second Timeout
        /// applies to each request, and a request that runs longer is cancelled with a
        /// TaskCanceledException.
        /// </summary>
        private static readonly HttpClient LicenseHttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(20)
        };

        /// <summary>
        /// Counts findings by severity and keeps one message line per finding. Call CalculateScore
        /// after the last Add call, because Score is not updated by the Add methods.
        /// </summary>
        private sealed class HealthCheckResult
        {
            public int Score { get; private set; } = 0;
            public int TotalChecks { get; private set; } = 0;
            public int OkCount { get; private set; } = 0;
            public int WarningCount { get; private set; } = 0;
            public int CriticalCount { get; private set; } = 0;

            /// <summary>
            /// Each entry is "category: message" in call order, and the text does not show the
            /// severity, so the three counters are the only record of how many findings were ok,
            /// warning or critical.
            /// </summary>
            public List<string> Messages { get; } = new List<string>();

            public void AddOk(string category, string message)
            {
                TotalChecks++;
                OkCount++;
                Messages.Add(category + ": " + message);
            }

            public void AddWarning(string category, string message)
            {
                TotalChecks++;
                WarningCount++;
                Messages.Add(category + ": " + message);
            }

            public void AddCritical(string category, string message)
            {
                TotalChecks++;
                CriticalCount++;
                Messages.Add(category + ": " + message);
            }

            /// <summary>
            /// Takes a weighted average in which ok counts 100, warning 55 and critical 0. For
            /// example, 3 ok, 1 warning and 1 critical give (300 + 55 + 0) / 5 = 71. With no checks
            /// the score is 0 instead of dividing by zero. Math.Round uses round-half-to-even by
            /// default, so a raw 72.5 becomes 72 and 77.5 becomes 78.
            /// </summary>
            public void CalculateScore()
            {
                if (TotalChecks <= 0)
                {
                    Score = 0;
                    return;
                }

                double rawScore =
                    (OkCount * 100.0 +
                     WarningCount * 55.0 +
                     CriticalCount * 0.0) / TotalChecks;

                Score = (int)Math.Round(rawScore);
                if (Score < 0)
                {
                    Score = 0;
                }

                // The clamps keep Score in the range 0 to 100.
                if (Score > 100)
                {
                    Score = 100;
                }
            }
        }

        /// <summary>
        /// Messages and Warnings are get-only, so callers fill the existing lists and never replace
        /// them.
        /// </summary>
        private sealed class DriveHealthInfo
        {
            public int TotalDrives { get; set; } = 0;
            public List<string> Messages { get; } = new List<string>();
            public List<string> Warnings { get; } = new List<string>();
        }

        private sealed class NetworkHealthInfo
        {
            public bool InternetAvailable { get; set; } = false;
            public bool DnsWorking { get; set; } = false;
            public bool GatewayFound { get; set; } = false;
            /// <summary>
            /// Starts at -1, a value no measured round-trip time can have.
            /// </summary>
            public long PingMs { get; set; } = -1;
        }

        /// <summary>
        /// Counts are set by the caller and are not derived from Entries. Entries can be replaced
        /// as a whole, while LogErrors can only be appended to.
        /// </summary>
        private sealed class EventDiagnosticResult
        {
            public int CriticalCount { get; set; } = 0;
            public int ErrorCount { get; set; } = 0;
            public int WarningCount { get; set; } = 0;

            public List<string> LogErrors { get; } = new List<string>();
            public List<EventLogEntryInfo> Entries { get; set; } = new List<EventLogEntryInfo>();
            public string DetailedReport { get; set; } = "";
        }

        private sealed class EventLogEntryInfo
        {
            public string LogName { get; set; } = "";
            public string Source { get; set; } = "";
            public DateTime TimeGenerated { get; set; }
            public long EventId { get; set; }
            /// <summary>
            /// Holds the System.Diagnostics EventLogEntryType of the entry: Error, Warning,
            /// Information, SuccessAudit or FailureAudit.
            /// </summary>
            public EventLogEntryType Type { get; set; }
            public string Message { get; set; } = "";

            /// <summary>
            /// Defaults apply until an entry is classified: the category WINDOWS SYSTEM and a
            /// German note saying the entry is a technical hint from the Windows event log.
            /// </summary>
            public string Category { get; set; } = "WINDOWS SYSTEM";
            public string Assessment { get; set; } = "Technischer Hinweis aus dem Windows-Ereignisprotokoll.";
        }

        private sealed class ResendVerificationApiResponse
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }
        }

        private sealed class ForgotPasswordApiResponse
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }
        }

        /// <summary>
        /// These properties have no JsonPropertyName attributes, so keys match the property names
        /// and the JsonSerializerOptions the caller passes, not the lowercase keys used by the
        /// attributed classes.
        /// </summary>
        private sealed class RegisterApiResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; }
        }

        private sealed class LoginApiResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public string Token { get; set; }
            public ApiUser User { get; set; }
            public ApiLicense License { get; set; }
        }

        /// <summary>
        /// User, License and Subscription are null when their keys are missing from the reply.
        /// </summary>
        private sealed class MeApiResponse
        {
            public bool Success { get; set; }
            public string Message { get; set; }
            public ApiUser User { get; set; }
            public ApiLicense License { get; set; }
            public ApiSubscription Subscription { get; set; }
        }


        private sealed class CheckoutApiResponse
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }

            [JsonPropertyName("error")]
            public string Error { get; set; }

            [JsonPropertyName("checkout_url")]
            public string CheckoutUrl { get; set; }

            /// <summary>
            /// The JSON key checkout_session_id is read into a property named SessionId.
            /// </summary>
            [JsonPropertyName("checkout_session_id")]
            public string SessionId { get; set; }
        }

        private sealed class ApiUser
        {
            public int Id { get; set; }
            public string Email { get; set; }
            public string Role { get; set; }
        }

        // Abo-Verwaltung (Kündigung)
        private sealed class ApiSubscription
        {
            /// <summary>
            /// Nullable so that a JSON null or a missing id still deserializes.
            /// </summary>
            [JsonPropertyName("id")]
            public int? Id { get; set; }

            [JsonPropertyName("stripe_subscription_id")]
            public string StripeSubscriptionId { get; set; }

            [JsonPropertyName("stripe_price_id")]
            public string StripePriceId { get; set; }

            [JsonPropertyName("plan")]
            public string Plan { get; set; }

            [JsonPropertyName("status")]
            public string Status { get; set; }

            /// <summary>
            /// The period dates are kept as the raw strings from the reply and are not parsed into
            /// dates.
            /// </summary>
            [JsonPropertyName("current_period_start")]
            public string CurrentPeriodStart { get; set; }

            [JsonPropertyName("current_period_end")]
            public string CurrentPeriodEnd { get; set; }

            /// <summary>
            /// A non-nullable bool: a missing key leaves it false, while a JSON null here makes
            /// System.Text.Json throw during deserialization.
            /// </summary>
            [JsonPropertyName("cancel_at_period_end")]
            public bool CancelAtPeriodEnd { get; set; }
        }

        private sealed class CancelSubscriptionApiResponse
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }

            [JsonPropertyName("error")]
            public string Error { get; set; }

            [JsonPropertyName("cancel_at_period_end")]
            public bool CancelAtPeriodEnd { get; set; }

            [JsonPropertyName("current_period_end")]
            public string CurrentPeriodEnd { get; set; }
        }

        private sealed class ApiLicense
        {
            [JsonPropertyName("plan")]
            public string Plan { get; set; }

            [JsonPropertyName("status")]
            public string Status { get; set; }

            /// <summary>
            /// Kept as the raw string from the reply and not parsed into a date.
            /// </summary>
            [JsonPropertyName("valid_until")]
            public string ValidUntil { get; set; }
        }

        /// <summary>
        /// All four strings default to empty instead of null, so they can be concatenated or
        /// compared without null checks.
        /// </summary>
        private sealed class RepairAction
        {
            public string Id { get; set; } = "";
            public string Title { get; set; } = "";
            public string Description { get; set; } = "";
            public string Command { get; set; } = "";
        }

        /// <summary>
        /// One row of UpdatesDataGrid, as the Windows Update Agent search reports it. SizeMb is 0
        /// when the download size could not be read, and UpdateId lets the install find the same
        /// update again in a fresh search.
        /// </summary>
        private class UpdateItem
        {
            public string Title { get; set; } = "";
            public string KB { get; set; } = "";
            public string Size { get; set; } = "";
            public string Status { get; set; } = "";
            public double SizeMb { get; set; }
            public string UpdateId { get; set; } = "";
        }

        /// <summary>
        /// A driver offer from Windows Update has the same columns as any other update; the own
        /// type keeps the two lists apart.
        /// </summary>
        private sealed class DriverUpdateItem : UpdateItem
        {
        }

        private sealed class DriverItem
        {
            public string Name { get; set; } = "";
            public string Manufacturer { get; set; } = "";
            public string DriverVersion { get; set; } = "";
            public string DriverDate { get; set; } = "";
            public string Status { get; set; } = "";
            public string DeviceId { get; set; } = "";
            public string Class { get; set; } = "";
            public string InfName { get; set; } = "";
            public string Signer { get; set; } = "";
            public bool IsSigned { get; set; }
            public int ErrorCode { get; set; }
            public bool IsProblem { get; set; }
        }

        private sealed class NetworkItem
        {
            public string Name { get; set; } = "";
            public string Type { get; set; } = "";
            public string Ip { get; set; } = "";
            public string Gateway { get; set; } = "";
            public string Dns { get; set; } = "";
        }

        /// <summary>
        /// One finished Defender scan. The list is saved as JSON and read back at start, so every
        /// stored value has a public setter; FilesText and DurationText are derived from them, so
        /// the copies the file holds are never read back.
        /// </summary>
        private sealed class ScanHistoryItem
        {
            public DateTime Date { get; set; }
            public string ScanType { get; set; } = "";
            public string Result { get; set; } = "";
            public int Threats { get; set; }
            public int Remediated { get; set; }
            public int? FilesScanned { get; set; }
            public TimeSpan Duration { get; set; }

            /// <summary>
            /// Worded as the last-scan summary words it: quick and full scans have no count.
            /// </summary>
            public string FilesText =>
                FilesScanned.HasValue ? FilesScanned.Value.ToString("N0") : "Von Defender nicht bereitgestellt";

            /// <summary>
            /// mm:ss drops the hours, so a scan of an hour or more is shown as hh:mm:ss.
            /// </summary>
            public string DurationText =>
                Duration.TotalHours >= 1 ? Duration.ToString(@"hh\:mm\:ss") : Duration.ToString(@"mm\:ss");

            /// <summary>
            /// ScanHistoryListBox shows each entry through this line.
            /// </summary>
            public override string ToString()
            {
                return $"{Date:dd.MM.yyyy HH:mm} – {ScanType}: {Result}";
            }
        }

        /// <summary>
        /// The outcome of one update installation. Only the two factories create it, so a failure
        /// never carries a restart request.
        /// </summary>
        private sealed class UpdateInstallResult
        {
            public bool Success { get; private set; }
            public string Message { get; private set; } = "";
            public bool RebootRequired { get; private set; }

            public static UpdateInstallResult Failed(string message)
            {
                return new UpdateInstallResult { Message = message };
            }

            public static UpdateInstallResult Succeeded(string message, bool rebootRequired)
            {
                return new UpdateInstallResult { Success = true, Message = message, RebootRequired = rebootRequired };
            }
        }
    }
}
