/*
 * Adds the signed-in gating of the navigation and two diagnostic cards to the main window once it
 * is first rendered. A one-second timer re-derives access from the session token, so signing in or
 * out takes effect without any explicit call. The dashboard health check gathers Windows, drive,
 * network, Defender and system-drive findings off the UI thread, then renders the score and
 * findings. The drive check on the system page reuses the same drive scan but lists every ready
 * drive with its sizes.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;

namespace PCGuard.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fires every second once access control starts, so navigation follows changes to the session
    /// token within a second.
    /// </summary>
    private DispatcherTimer accessControlTimer;
    /// <summary>
    /// Guards against starting a second timer, since the initializer runs from the enhancement
    /// chain and holds no other state check.
    /// </summary>
    private bool accessControlInitialized;
    private bool enhancementsInitialized;
    private TextBlock healthSummaryText;
    private TextBlock healthDetailsText;
    private TextBlock healthScoreText;
    private bool eventDiagnosticsAdded;
    private bool freeInfoInitialized;
    private bool legalPagesInitialized;
    private Button contactButton;
    private Button imprintButton;
    private Button privacyButton;
    private Button termsButton;
    private ScrollViewer contactPage;
    private ScrollViewer imprintPage;
    private ScrollViewer privacyPage;
    private ScrollViewer termsPage;
    private const string LicenseApiBaseUrl = "https://licensing.example/pcguard/api/";
    private bool licensePageInitialized;
    private Button licenseButton;
    private ScrollViewer licensePage;
    private TextBlock licensePlanText;
    private TextBlock licenseStatusText;
    private TextBlock licenseDescriptionText;
    private TextBlock licenseExpiryText;

    private TextBox publisherEmailBox;
    private PasswordBox publisherPasswordBox;
    private Button rememberedEmailsButton;
    private Popup rememberedEmailsPopup;
    private ListBox rememberedEmailsListBox;
    private TextBlock loginStatusText;
    private Button loginButton;
    private Button registerButton;
    private Button forgotPasswordButton;
    private Button resendVerificationButton;
    private Button logoutButton;
    private Button refreshLicenseButton;
    private Button monthlyPurchaseButton;
    private Button yearlyPurchaseButton;
    private Button cancelSubscriptionButton;
    private TextBlock subscriptionCancelInfoText;
    private bool publisherLoggedIn;

    /// <summary>
    /// Access to every protected page hangs on this token: any non-blank value counts as signed in.
    /// </summary>
    private string licenseSessionToken;
    private string loggedInEmail;
    private string loggedInRole;

    private bool subscriptionCancelAtPeriodEnd;
    private string subscriptionCurrentPeriodEnd;

    private DispatcherTimer licenseAutoRefreshTimer;
    private bool licenseAutoRefreshInitialized;
    private bool licenseRefreshRunning;

    private bool licenseNavigationInitialized;

    private bool repairCenterInitialized;
    private Button repairCenterButton;
    private ScrollViewer repairCenterPage;
    private TextBlock repairStatusText;
    private TextBox repairLogText;
    private Button autoRepairButton;

    private void InitializeAccessControl()
    {
        // Repeated calls are ignored so the Tick handler is never attached twice.
        if (accessControlInitialized) return;

        accessControlInitialized = true;
        // Auto refresh is set up before the first access pass and the timer start.
        InitializeLicenseAutoRefresh();
        // Runs one pass at once so buttons are right before the first tick, a second later.
        UpdateProtectedNavigation();

        accessControlTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1)
        };
        accessControlTimer.Tick += AccessControlTimer_Tick;
        accessControlTimer.Start();
    }

    private void AccessControlTimer_Tick(object sender, EventArgs e)
    {
        UpdateProtectedNavigation();
    }

    /// <summary>
    /// Recomputes enabled state, opacity and tooltip of all navigation buttons from the token
    /// alone. Created buttons such as the repair center and license buttons may still be null if
    /// their initializers did not run, hence the null checks.
    /// </summary>
    private void UpdateProtectedNavigation()
    {
        var loggedIn = !string.IsNullOrWhiteSpace(licenseSessionToken);

        SetNavigationAccess(DashboardButton, loggedIn, "Anmeldung erforderlich");
        SetNavigationAccess(SystemButton, loggedIn, "Anmeldung erforderlich");
        SetNavigationAccess(SecurityButton, loggedIn, "Anmeldung erforderlich");
        SetNavigationAccess(UpdatesButton, loggedIn, "Anmeldung erforderlich");
        SetNavigationAccess(DriversButton, loggedIn, "Anmeldung erforderlich");
        SetNavigationAccess(MaintenanceButton, loggedIn, "Anmeldung erforderlich");
        SetNavigationAccess(NetworkButton, loggedIn, "Anmeldung erforderlich");
        SetNavigationAccess(ReportButton, loggedIn, "Anmeldung erforderlich");

        // The repair center needs both a token and Pro access; the other protected pages need only
        // the token.
        var repairEnabled = loggedIn && HasProAccess();

        if (repairCenterButton != null)
        {
            repairCenterButton.IsEnabled = repairEnabled;
            repairCenterButton.Opacity = repairEnabled ? 1 : 0.45;
            // Like SetNavigationAccess, the tooltip is cleared once access is granted; otherwise it
            // names what is missing.
            repairCenterButton.ToolTip = repairEnabled
                ? null
                : !loggedIn
                    ? "Anmeldung erforderlich"
                    : "PC Guard Pro erforderlich";
        }

        if (licenseButton != null)
        {
            // The license button is never disabled, because it is the only way to reach sign-in
            // while everything else is locked.
            licenseButton.IsEnabled = true;
            licenseButton.Opacity = 1;
            licenseButton.ToolTip = loggedIn
                ? "Konto & Lizenz"
                : "Anmelden oder Lizenz verwalten";
        }

        // While no token exists every call, including each timer tick, switches to the license
        // page when another page is shown, so a signed-out user is held there. A page already
        // shown is not reopened, since that would scroll it back to the top on every tick.
        if (!loggedIn && licensePage?.Visibility != Visibility.Visible)
        {
            OpenLicensePage();
        }
    }

    private void SetNavigationAccess(Button button, bool enabled, string tooltip)
    {
        if (button == null) return;

        button.IsEnabled = enabled;
        // Disabled buttons are dimmed to 0.42 opacity as a visual cue alongside IsEnabled.
        button.Opacity = enabled ? 1 : 0.42;
        // Clearing the tooltip when enabled removes the sign-in hint once access is granted.
        button.ToolTip = enabled ? null : tooltip;
    }


    protected override void OnContentRendered(EventArgs e)
    {
        base.OnContentRendered(e);

        // OnContentRendered can fire more than once; the flag makes the enhancement setup run a
        // single time.
        if (enhancementsInitialized)
            return;

        enhancementsInitialized = true;

        // Queuing at Loaded priority lets the XAML content finish loading before cards are
        // appended to its panels.
        Dispatcher.BeginInvoke(new Action(InitializeEnhancements), DispatcherPriority.Loaded);
    }

    /// <summary>
    /// The order matters: the cards and pages are built first, so that the access control pass
    /// finds their buttons. Any throw skips every later step and is only logged.
    /// </summary>
    private void InitializeEnhancements()
    {
        try
        {
            AddHealthCenterToDashboard();
            AddSystemDiagnostics();
            AddEventDiagnostics();
            AddMaintenanceTools();
            AddNetworkDiagnostics();
            AddTechnicianMode();
            InitializeRepairCenter();
            InitializeLegalPages();
            InitializeLicensePage();
            InitializeLicenseNavigation();
            InitializeLicenseAutoRefresh();
            InitializeAccessControl();
            InitializeFreeInfo();
            LogEnhancement("PC Guard Erweiterungen initialisiert.");
        }
        catch (Exception ex)
        {
            LogEnhancement("Fehler beim Initialisieren der Erweiterungen: " + ex.Message);
        }
    }

    private void AddHealthCenterToDashboard()
    {
        // If the dashboard content is not a StackPanel the card is silently not added, and the
        // health fields stay null.
        var stack = DashboardPage.Content as StackPanel;
        if (stack == null) return;

        var card = CreateCard();

        var panel = new StackPanel();

        var title = CreateSectionTitle("PC-GESUNDHEIT");
        var text = CreateSubtitle("Zusammengefasste Systemdiagnose mit nachvollziehbaren Prüfkriterien.");

        // Three columns: a fixed 180-pixel score column, a 20-pixel gap, and the summary and
        // details in the rest.
        var grid = new Grid { Margin = new Thickness(0, 18, 0, 0) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(20) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var leftPanel = new StackPanel();
        var labelScore = new TextBlock
        {
            Text = "SYSTEMZUSTAND",
            Foreground = new SolidColorBrush(Color.FromRgb(121, 178, 255)),
            FontSize = 11,
            FontWeight = FontWeights.SemiBold
        };

        // Kept in a field so the click handler and UpdateHealthResult can rewrite the score text
        // and colour later.
        healthScoreText = new TextBlock
        {
            Text = "Noch nicht geprüft",
            Foreground = new SolidColorBrush(Color.FromRgb(255, 165, 0)),
            FontSize = 25,
            FontWeight = FontWeights.Bold,
            Margin = new Thickness(0, 6, 0, 0)
        };

        leftPanel.Children.Add(labelScore);
        leftPanel.Children.Add(healthScoreText);

        Grid.SetColumn(leftPanel, 0);
        grid.Children.Add(leftPanel);

        var rightPanel = new StackPanel();
        healthSummaryText = new TextBlock
        {
            Text = "PC Guard ist bereit für den erweiterten Gesundheitscheck.",
            Foreground = Brushes.White,
            FontSize = 15,
            FontWeight = FontWeights.SemiBold,
            TextWrapping = TextWrapping.Wrap
        };

        healthDetailsText = new TextBlock
        {
            Text = "Noch keine Diagnose durchgeführt.",
            Foreground = new SolidColorBrush(Color.FromRgb(175, 197, 232)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0)
        };

        rightPanel.Children.Add(healthSummaryText);
        rightPanel.Children.Add(healthDetailsText);

        Grid.SetColumn(rightPanel, 2);
        grid.Children.Add(rightPanel);

        var healthButton = CreatePrimaryButton("GESUNDHEITSCHECK STARTEN");
        healthButton.Margin = new Thickness(0, 20, 0, 0);
        healthButton.Click += HealthCheckButton_Click;

        panel.Children.Add(title);
        panel.Children.Add(text);
        panel.Children.Add(grid);
        panel.Children.Add(healthButton);

        card.Child = panel;

        stack.Children.Add(card);
    }

    /// <summary>
    /// Exceptions are all caught here because an async void handler has no caller to receive them.
    /// The button is disabled for the run, which stops overlapping checks, and is re-enabled in
    /// finally.
    /// </summary>
    private async void HealthCheckButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            if (sender is Button button)
                button.IsEnabled = false;

            if (healthScoreText != null)
            {
                healthScoreText.Text = "Prüfung läuft...";
                healthScoreText.Foreground = new SolidColorBrush(Color.FromRgb(40, 100, 232));
            }

            if (healthSummaryText != null)
                healthSummaryText.Text = "PC Guard führt den erweiterten Gesundheitscheck durch...";

            if (healthDetailsText != null)
                healthDetailsText.Text = "Windows • Speicher • Netzwerk • Sicherheit • System";

            LogEnhancement("Erweiterter Gesundheitscheck gestartet.");

            // Awaiting resumes on the UI thread, so UpdateHealthResult can touch the text blocks
            // directly.
            var result = await RunHealthCheckAsync();
            UpdateHealthResult(result);

            LogEnhancement("Gesundheitscheck abgeschlossen: " + result.Score + "/100");
        }
        catch (Exception ex)
        {
            if (healthScoreText != null)
            {
                healthScoreText.Text = "Fehler";
                healthScoreText.Foreground = new SolidColorBrush(Color.FromRgb(255, 77, 90));
            }

            if (healthSummaryText != null)
                healthSummaryText.Text = "Der Gesundheitscheck konnte nicht vollständig durchgeführt werden.";

            if (healthDetailsText != null)
                healthDetailsText.Text = ex.Message;

            LogEnhancement("Fehler beim Gesundheitscheck: " + ex.Message);
        }
        finally
        {
            if (sender is Button button)
                button.IsEnabled = true;
        }
    }

    /// <summary>
    /// Fills one result object inside Task.Run and scores it only after the background work ends.
    /// Each category adds exactly one OK or warning entry, except storage, which adds one warning
    /// per drive warning.
    /// </summary>
    private async Task<HealthCheckResult> RunHealthCheckAsync()
    {
        var result = new HealthCheckResult();

        await Task.Run(() =>
        {
            // The text "Nicht ermittelt" is treated the same as a blank value: no Windows data.
            if (!string.IsNullOrWhiteSpace(currentWindows) &&
                !currentWindows.Equals("Nicht ermittelt", StringComparison.OrdinalIgnoreCase))
            {
                result.AddOk("Windows", currentWindows);
            }
            else
            {
                result.AddWarning("Windows", "Windows-Informationen konnten nicht vollständig ermittelt werden.");
            }

            var drives = CheckDriveHealth();

            // With zero ready drives a single warning replaces the per-drive results; otherwise an
            // OK entry appears only when no drive raised a warning.
            if (drives.TotalDrives == 0)
            {
                result.AddWarning("Laufwerke", "Es konnten keine betriebsbereiten Laufwerke ermittelt werden.");
            }
            else
            {
                foreach (var warning in drives.Warnings)
                {
                    result.AddWarning("Speicher", warning);
                }

                if (drives.Warnings.Count == 0)
                {
                    result.AddOk("Speicher", $"{drives.TotalDrives} Laufwerk(e) geprüft.");
                }
            }

            var network = CheckNetworkHealth();

            if (network.InternetAvailable)
            {
                result.AddOk("Netzwerk", $"Internet erreichbar, Ping {network.PingMs} ms.");
            }
            else
            {
                result.AddWarning("Netzwerk", "Das Internet war beim Test nicht erreichbar.");
            }

            // Both "Nicht ermittelt" and "Nicht ermittelbar" count as an unknown Defender status.
            if (!string.IsNullOrWhiteSpace(currentDefender) &&
                !currentDefender.Equals("Nicht ermittelt", StringComparison.OrdinalIgnoreCase) &&
                !currentDefender.Equals("Nicht ermittelbar", StringComparison.OrdinalIgnoreCase))
            {
                result.AddOk("Sicherheit", "Defender-Informationen wurden bereits ermittelt.");
            }
            else
            {
                result.AddWarning("Sicherheit", "Defender-Status wurde noch nicht vollständig ermittelt.");
            }

            try
            {
                // The root is taken from the system directory, so for instance
                // "C:\Windows\system32" yields "C:\". It falls back to "C:\" if no root is
                // returned.
                var systemDrive = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
                var driveInfo = new DriveInfo(systemDrive);

                // A drive that is not ready adds no system-drive entry at all, neither OK nor
                // warning.
                if (driveInfo.IsReady)
                {
                    double freePercent =
                        (double)driveInfo.AvailableFreeSpace /
                        driveInfo.TotalSize * 100.0;

                    // The system drive is also scanned by CheckDriveHealth, so one below 10 % is
                    // reported under both "Speicher" and "Systemlaufwerk".
                    if (freePercent < 10.0)
                    {
                        result.AddWarning(
                            "Systemlaufwerk",
                            $"{systemDrive} hat nur noch {freePercent:F1} % freien Speicher.");
                    }
                    else
                    {
                        result.AddOk(
                            "Systemlaufwerk",
                            $"{systemDrive} hat {freePercent:F1} % freien Speicher.");
                    }
                }
            }
            catch
            {
                result.AddWarning("Systemlaufwerk", "Freier Speicher konnte nicht ermittelt werden.");
            }
        });

        result.CalculateScore();
        return result;
    }

    /// <summary>
    /// Returns early if the dashboard card was never built. Colour and summary follow the same
    /// precedence: critical beats warning beats all OK.
    /// </summary>
    private void UpdateHealthResult(HealthCheckResult result)
    {
        if (healthScoreText == null ||
            healthSummaryText == null ||
            healthDetailsText == null)
        {
            return;
        }

        healthScoreText.Text = $"{result.Score} / 100";

        if (result.CriticalCount > 0)
        {
            healthScoreText.Foreground =
                new SolidColorBrush(Color.FromRgb(255, 77, 90));
        }
        else if (result.WarningCount > 0)
        {
            healthScoreText.Foreground =
                new SolidColorBrush(Color.FromRgb(255, 165, 0));
        }
        else
        {
            healthScoreText.Foreground =
                new SolidColorBrush(Color.FromRgb(25, 216, 102));
        }

        if (result.CriticalCount > 0)
        {
            healthSummaryText.Text = "Kritische Punkte wurden gefunden.";
        }
        else if (result.WarningCount > 0)
        {
            healthSummaryText.Text = "Der PC funktioniert, aber PC Guard hat Hinweise gefunden.";
        }
        else
        {
            healthSummaryText.Text = "PC Guard hat bei der grundlegenden Diagnose keine Auffälligkeiten gefunden.";
        }

        var builder = new StringBuilder();

        builder.AppendLine($"Prüfungen: {result.TotalChecks}");
        builder.AppendLine($"OK: {result.OkCount}");
        builder.AppendLine($"Hinweise: {result.WarningCount}");
        builder.AppendLine($"Kritisch: {result.CriticalCount}");

        if (result.Messages.Count > 0)
        {
            builder.AppendLine();
            builder.AppendLine("Hinweise:");

            // At most six messages are listed, keeping the details text short.
            foreach (var message in result.Messages.Take(6))
            {
                builder.AppendLine("• " + message);
            }
        }

        healthDetailsText.Text = builder.ToString();
    }

    private void AddSystemDiagnostics()
    {
        // As with the dashboard, a non-StackPanel page content means the drive card is simply not
        // added.
        var stack = SystemPage.Content as StackPanel;
        if (stack == null) return;

        var card = CreateCard();

        var panel = new StackPanel();

        var title = CreateSectionTitle("LAUFWERK-DIAGNOSE");
        var text = CreateSubtitle("Freier Speicher und grundlegende Laufwerksinformationen.");

        var resultText = new TextBlock
        {
            Text = "Noch keine zusätzliche Laufwerksdiagnose durchgeführt.",
            Foreground = new SolidColorBrush(Color.FromRgb(175, 197, 232)),
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 15, 0, 0)
        };

        var button = CreatePrimaryButton("LAUFWERKE PRÜFEN");
        button.Margin = new Thickness(0, 15, 0, 0);
        // The handler captures the button and result text block directly, so each card keeps its
        // own state without extra fields.
        button.Click += async (_, _) =>
        {
            button.IsEnabled = false;

            try
            {
                resultText.Text = "Laufwerke werden geprüft...";

                // The drive scan runs off the UI thread; the text is built after the await, back
                // on the UI thread.
                var result = await Task.Run(CheckDriveHealth);

                var builder = new StringBuilder();
                builder.AppendLine($"Laufwerke erkannt: {result.TotalDrives}");
                builder.AppendLine();

                foreach (var message in result.Messages)
                {
                    builder.AppendLine("• " + message);
                }

                // Messages is empty only when no ready drive produced a size line, for example
                // when no drive is ready.
                if (result.Messages.Count == 0)
                {
                    builder.AppendLine("• Keine Auffälligkeiten festgestellt.");
                }

                if (result.Warnings.Count > 0)
                {
                    builder.AppendLine();
                    builder.AppendLine("Hinweise:");

                    foreach (var warning in result.Warnings)
                    {
                        builder.AppendLine("• " + warning);
                    }
                }

                resultText.Text = builder.ToString();
                LogEnhancement("Laufwerksdiagnose durchgeführt.");
            }
            catch (Exception ex)
            {
                resultText.Text = "Fehler: " + ex.Message;
                LogEnhancement("Laufwerksdiagnose fehlgeschlagen: " + ex.Message);
            }
            finally
            {
                button.IsEnabled = true;
            }
        };

        panel.Children.Add(title);
        panel.Children.Add(text);
        panel.Children.Add(resultText);
        panel.Children.Add(button);

        card.Child = panel;

        stack.Children.Add(card);
    }

    /// <summary>
    /// Scans every drive, skipping those not ready, and records one size line per drive plus at
    /// most one free-space warning. The caller decides how to present Messages and Warnings.
    /// </summary>
    private DriveHealthInfo CheckDriveHealth()
    {
        var info = new DriveHealthInfo();

        foreach (var drive in DriveInfo.GetDrives())
        {
            try
            {
                if (!drive.IsReady)
                    continue;

                // Counted before the sizes are read, so a drive that throws afterward still counts
                // and gets a "could not be read" warning.
                info.TotalDrives++;

                // Bytes are divided by 1024 three times: 536,870,912,000 bytes gives 500.0 GB.
                double totalGb = drive.TotalSize / 1024.0 / 1024.0 / 1024.0;
                double freeGb = drive.AvailableFreeSpace / 1024.0 / 1024.0 / 1024.0;
                // Uses AvailableFreeSpace, the space open to the current user, so quotas can lower
                // the percentage below the raw free space.
                double freePercent = (double)drive.AvailableFreeSpace / drive.TotalSize * 100.0;

                info.Messages.Add($"{drive.Name} – {freeGb:F1} GB frei von {totalGb:F1} GB ({freePercent:F1} %).");

                // The bands are exclusive: 20 GB free of 500 GB is 4.0 % and gets the 5 % warning;
                // 40 GB is 8.0 % and gets the 10 % one; exactly 10.0 % gets none.
                if (freePercent < 5.0)
                {
                    info.Warnings.Add($"{drive.Name} hat weniger als 5 % freien Speicher.");
                }
                else if (freePercent < 10.0)
                {
                    info.Warnings.Add($"{drive.Name} hat weniger als 10 % freien Speicher.");
                }
            }
            catch
            {
                info.Warnings.Add($"{drive.Name} konnte nicht vollständig gelesen werden.");
            }
        }

        return info;
    }
}
