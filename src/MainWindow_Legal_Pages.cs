/*
 * Rates Windows event log entries by source, event ID and message text and ranks them as critical,
 * error, warning or info. It turns a diagnostic result into a German text report and a short
 * summary. It also adds a free-account card to the licence page and puts four legal pages, with
 * their menu buttons, into the dashboard. IsCriticalEvent, GetEventPriority, GetEventMarker and
 * GetGermanEventType all check in the same order, so an entry's sort rank, marker and type label
 * always agree. The two Initialize methods use boolean fields so their work is done once, and a
 * tunnelling mouse handler on the menu panel hides the legal pages when any other menu entry is
 * pressed.
 */
#nullable enable
using System;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace PCGuard.App
{
    public partial class MainWindow : Window
    {
        // ------------------------------------------------------------
        // Windows-Ereignisdiagnose
        // ------------------------------------------------------------

        private string DetermineEventAssessment(EventLogEntryInfo entry)
        {
            // Null source and message become empty strings, so ContainsAny returns false for them
            // and no rule can match on a missing value.
            string source = entry.Source ?? "";
            string message = entry.Message ?? "";

            // Rules are tried top to bottom and the first match wins, so their order matters. A
            // source of "Microsoft-Windows-Kernel-Power" with ID 41 stops here, while the same
            // source with ID 42 falls through to the later rules.
            if (ContainsAny(source, "Kernel-Power") && entry.EventId == 41)
            {
                return "Hinweis auf einen unerwarteten Systemneustart oder Strom-/Stromversorgungsabbruch. Das Ereignis allein beweist keinen Hardwaredefekt.";
            }

            // ID 6008 matches whatever the source is, so any source that logs this ID gets the
            // unexpected-shutdown text.
            if (entry.EventId == 6008)
            {
                return "Windows meldet einen unerwarteten Systemabschluss. Ursache sollte anhand weiterer Ereignisse geprüft werden.";
            }

            if (ContainsAny(source, "ACPI"))
            {
                return "ACPI-/Firmwarebezogenes Ereignis. BIOS, Firmware und Energieverwaltung können als mögliche Ursachen geprüft werden.";
            }

            // Matching is a case-insensitive substring test, so "Disk" also matches any longer
            // source name that contains "disk".
            if (ContainsAny(source, "Disk", "Ntfs", "storahci", "stornvme", "iaStor"))
            {
                return "Speicher-/Datenträgerbezogenes Ereignis. Laufwerkszustand, Kabel/Verbindung und SMART-Werte sollten geprüft werden.";
            }

            if (ContainsAny(source, "WHEA"))
            {
                return "Windows Hardware Error Architecture meldet ein mögliches Hardwareproblem. Weitere WHEA-Ereignisse und Hardwarediagnosen sollten geprüft werden.";
            }

            if (ContainsAny(source, "WindowsUpdate", "Windows Update", "WindowsUpdateClient"))
            {
                return "Windows-Update-bezogenes Ereignis. Es kann sich um einen fehlgeschlagenen, abgebrochenen oder erneut versuchten Updatevorgang handeln.";
            }

            if (ContainsAny(source, "Kernel-PnP", "UserPnp", "DriverFrameworks"))
            {
                return "Treiber- oder Geräteereignis. Gerätemanager, Treiberstand und angeschlossene Hardware können bei wiederholtem Auftreten geprüft werden.";
            }

            if (ContainsAny(source, "Application Error", "Application Hang", ".NET Runtime"))
            {
                return "Anwendungsbezogenes Ereignis. Das betroffene Programm sollte bei wiederholtem Auftreten separat untersucht werden.";
            }

            if (ContainsAny(source, "Service Control Manager"))
            {
                return "Windows-Dienst konnte nicht gestartet, beendet oder ordnungsgemäß ausgeführt werden. Bei wiederholtem Auftreten Dienststatus und Abhängigkeiten prüfen.";
            }

            // Only this rule reads the message text, and it runs only when no source rule above
            // has matched. A message containing "timed out" from a "Service Control Manager"
            // source therefore gets the service text, not this one.
            if (ContainsAny(message, "timeout", "Zeitüberschreitung", "timed out"))
            {
                return "Zeitüberschreitung erkannt. Bei wiederholtem Auftreten können Treiber, Dienste, Hardware oder Netzwerkverbindungen beteiligt sein.";
            }

            // Fallback for every entry that matched none of the rules above, so the assessment is
            // never empty.
            return "Technischer Hinweis aus dem Windows-Ereignisprotokoll. Das Ereignis sollte bei wiederholtem Auftreten im Zusammenhang mit anderen Diagnosedaten bewertet werden.";
        }

        /// <summary>
        /// Only Error entries can be critical; warnings and information entries return false here
        /// whatever their source or ID.
        /// </summary>
        private bool IsCriticalEvent(EventLogEntryInfo entry)
        {
            if (entry.Type != EventLogEntryType.Error)
            {
                return false;
            }

            long id = entry.EventId;

            // ID 41 counts only together with a Kernel-Power source, unlike 6008 below, which
            // counts for any source.
            if (id == 41 && entry.Source.Contains("Kernel-Power", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (id == 6008)
            {
                return true;
            }

            if (id == 1001 && entry.Source.Contains("BugCheck", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Any Error entry whose source contains "BugCheck" is critical, whatever its ID.
            if (entry.Source.Contains("BugCheck", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes the finished text into result.DetailedReport and returns nothing, so callers read
        /// the report from the result object afterwards.
        /// </summary>
        private void BuildEventReport(EventDiagnosticResult result)
        {
            StringBuilder report = new StringBuilder();

            report.AppendLine("PC GUARD – WINDOWS-EREIGNISDIAGNOSE");
            report.AppendLine("==============================================");
            report.AppendLine();
            // The period in the header is fixed text; this method does not read or check any time
            // range.
            report.AppendLine("Zeitraum: letzte 48 Stunden");
            report.AppendLine($"Analysezeitpunkt: {DateTime.Now:dd.MM.yyyy HH:mm:ss}");
            report.AppendLine();

            report.AppendLine($"Kritische Ereignisse: {result.CriticalCount}");
            report.AppendLine($"Fehler: {result.ErrorCount}");
            report.AppendLine($"Warnungen: {result.WarningCount}");
            report.AppendLine();

            // When all three counts are zero the report stops after the result line. Any LogErrors
            // access notes are then left out of the report, even if there are some.
            if (result.CriticalCount == 0 &&
                result.ErrorCount == 0 &&
                result.WarningCount == 0)
            {
                report.AppendLine("ERGEBNIS");
                report.AppendLine("----------------------------------------------");
                report.AppendLine("Keine relevanten Fehler oder Warnungen gefunden.");

                result.DetailedReport = report.ToString();
                return;
            }

            // Access problems collected while reading the logs are listed before the
            // classification, one bullet per message.
            if (result.LogErrors.Count > 0)
            {
                report.AppendLine("HINWEISE ZUM ZUGRIFF");
                report.AppendLine("----------------------------------------------");

                foreach (string error in result.LogErrors)
                {
                    report.AppendLine("• " + error);
                }

                report.AppendLine();
            }

            report.AppendLine("TECHNISCHE EINORDNUNG");
            report.AppendLine("----------------------------------------------");

            // The classification sentence follows the most severe count that is not zero:
            // critical, then errors, then warnings.
            if (result.CriticalCount > 0)
            {
                report.AppendLine("Es wurden besonders relevante kritische Ereignisse erkannt.");
            }
            else if (result.ErrorCount > 0)
            {
                report.AppendLine("Es wurden Fehler erkannt. Diese sollten anhand Quelle, Ereignis-ID und Häufigkeit bewertet werden.");
            }
            else
            {
                report.AppendLine("Es wurden Warnungen erkannt. Einzelne Warnungen sind nicht automatisch ein Hinweis auf einen Defekt.");
            }

            report.AppendLine();
            report.AppendLine("RELEVANTE EREIGNISSE");
            report.AppendLine("----------------------------------------------");
            report.AppendLine();

            // Sorts by GetEventPriority (critical 3, error 2, warning 1, info 0) and within one
            // priority newest first, then keeps the first 30. With 5 critical and 40 errors, the
            // report shows all 5 critical entries and the 25 newest errors.
            foreach (EventLogEntryInfo entry in result.Entries
                .OrderByDescending(e => GetEventPriority(e))
                .ThenByDescending(e => e.TimeGenerated)
                .Take(30))
            {
                string marker = GetEventMarker(entry);

                report.AppendLine($"{marker} {entry.TimeGenerated:dd.MM.yyyy HH:mm:ss}");
                report.AppendLine($"Kategorie: {entry.Category}");
                report.AppendLine($"Quelle: {entry.Source}");
                report.AppendLine($"Protokoll: {entry.LogName}");
                report.AppendLine($"Ereignis-ID: {entry.EventId}");
                report.AppendLine($"Typ: {GetGermanEventType(entry)}");
                report.AppendLine();

                report.AppendLine("Windows-Meldung:");
                // FormatMessage puts a placeholder sentence in place of an empty message and wraps
                // the rest at 100 characters.
                report.AppendLine(FormatMessage(entry.Message));
                report.AppendLine();

                report.AppendLine("PC-Guard-Einschätzung:");
                // The assessment is expected to be set on the entry already, for example from
                // DetermineEventAssessment. Empty text gives an empty line here.
                report.AppendLine(WrapLongText(entry.Assessment, 100));
                report.AppendLine();
                report.AppendLine("----------------------------------------------");
                report.AppendLine();
            }

            result.DetailedReport = report.ToString();
        }

        /// <summary>
        /// Picks the sentence for the most severe non-zero count. CriticalCount 2, ErrorCount 5,
        /// WarningCount 3 gives the critical sentence, which also mentions the 5 errors and 3
        /// warnings. Only when all three counts are zero does it return the nothing-found sentence.
        /// </summary>
        private string BuildEventSummary(EventDiagnosticResult result)
        {
            if (result.CriticalCount > 0)
            {
                return
                    $"PC Guard hat {result.CriticalCount} besonders relevante kritische Ereignisse gefunden. " +
                    $"Zusätzlich wurden {result.ErrorCount} Fehler und {result.WarningCount} Warnungen erfasst.";
            }

            if (result.ErrorCount > 0)
            {
                return
                    $"PC Guard hat {result.ErrorCount} Fehler und {result.WarningCount} Warnungen gefunden. " +
                    $"Die Ereignisse wurden technisch kategorisiert und eingeordnet.";
            }

            if (result.WarningCount > 0)
            {
                return
                    $"Es wurden keine kritischen Ereignisse oder Fehler gefunden. " +
                    $"Windows enthält jedoch {result.WarningCount} Warnungen.";
            }

            return "Im untersuchten Zeitraum wurden keine relevanten Fehler oder Warnungen gefunden.";
        }

        /// <summary>
        /// Puts the label on the first line and the value on the second, centred, in a fixed
        /// 105-unit-wide block so the counters line up.
        /// </summary>
        private TextBlock CreateEventCounter(string label, string value, Color color)
        {
            return new TextBlock
            {
                Text = label + "\n" + value,
                Foreground = new SolidColorBrush(color),
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                TextAlignment = TextAlignment.Center,
                Width = 105,
                Padding = new Thickness(8)
            };
        }

        /// <summary>
        /// Wraps a counter in a rounded dark panel. The 10-unit right margin spaces counters placed
        /// next to each other.
        /// </summary>
        private Border CreateCounterPanel(TextBlock text)
        {
            return new Border
            {
                Background = new SolidColorBrush(
                    Color.FromRgb(13, 27, 49)),
                CornerRadius = new CornerRadius(8),
                Margin = new Thickness(0, 0, 10, 0),
                Child = text
            };
        }

        /// <summary>
        /// Uses the same check order as GetEventPriority and GetGermanEventType, so an entry's
        /// marker always agrees with its sort rank and type label.
        /// </summary>
        private string GetEventMarker(EventLogEntryInfo entry)
        {
            if (IsCriticalEvent(entry))
            {
                return "[KRITISCH]";
            }

            if (entry.Type == EventLogEntryType.Error)
            {
                return "[FEHLER]";
            }

            if (entry.Type == EventLogEntryType.Warning)
            {
                return "[WARNUNG]";
            }

            return "[INFO]";
        }

        /// <summary>
        /// The numbers only drive the descending sort in BuildEventReport: a higher value means
        /// listed earlier.
        /// </summary>
        private int GetEventPriority(EventLogEntryInfo entry)
        {
            if (IsCriticalEvent(entry))
            {
                return 3;
            }

            if (entry.Type == EventLogEntryType.Error)
            {
                return 2;
            }

            if (entry.Type == EventLogEntryType.Warning)
            {
                return 1;
            }

            return 0;
        }

        /// <summary>
        /// German type label for the report; a critical entry shows its critical label here instead
        /// of its raw log type.
        /// </summary>
        private string GetGermanEventType(EventLogEntryInfo entry)
        {
            if (IsCriticalEvent(entry))
            {
                return "Kritisches Ereignis";
            }

            if (entry.Type == EventLogEntryType.Error)
            {
                return "Fehler";
            }

            if (entry.Type == EventLogEntryType.Warning)
            {
                return "Warnung";
            }

            return "Information";
        }

        private string FormatMessage(string message)
        {
            // Null, empty and whitespace-only messages all get the same fixed sentence instead of
            // an empty block.
            if (string.IsNullOrWhiteSpace(message))
            {
                return "Keine Meldung verfügbar.";
            }

            return WrapLongText(message, 100);
        }

        /// <summary>
        /// Splits the text into words and fills lines greedily. The space before a word is always
        /// counted, so a word goes to a new line when currentLength + length + 1 exceeds
        /// lineLength. With lineLength 100 and currentLength 95, a 5-letter word gives 101 and
        /// starts a new line, while a 4-letter word gives 100 and stays.
        /// </summary>
        private string WrapLongText(string text, int lineLength)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            // Existing line breaks become spaces first, so the original line structure is dropped
            // and the text is wrapped again as a single paragraph. RemoveEmptyEntries collapses
            // runs of spaces.
            string[] words = text
                .Replace("\r\n", " ")
                .Replace("\n", " ")
                .Split(' ', StringSplitOptions.RemoveEmptyEntries);

            StringBuilder result = new StringBuilder();
            int currentLength = 0;

            foreach (string word in words)
            {
                if (currentLength + word.Length + 1 > lineLength)
                {
                    result.AppendLine();
                    currentLength = 0;
                }

                // A space is added only between words, never at the start of a line.
                if (currentLength > 0)
                {
                    result.Append(" ");
                    currentLength++;
                }

                result.Append(word);
                currentLength += word.Length;
            }

            return result.ToString();
        }

        /// <summary>
        /// Case-insensitive substring test that returns true on the first match. An empty or
        /// whitespace-only source never matches, even against an empty search value.
        /// </summary>
        private bool ContainsAny(string source, params string[] values)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return false;
            }

            foreach (string value in values)
            {
                if (source.Contains(value, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Gives a fixed fallback word for null, empty or whitespace-only input and the trimmed
        /// text otherwise.
        /// </summary>
        private string SafeText(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Unbekannt";
            }

            return value.Trim();
        }

        /// <summary>
        /// Trims the message and cuts it to 3000 characters, adding "..." after the cut, so a cut
        /// result is 3003 characters long. Null or whitespace-only input gives an empty string.
        /// </summary>
        private string CleanEventMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "";
            }

            string cleaned = message.Trim();

            if (cleaned.Length > 3000)
            {
                cleaned = cleaned.Substring(0, 3000) + "...";
            }

            return cleaned;
        }

        // ------------------------------------------------------------
        // Free-Hinweis auf der Lizenzseite
        // ------------------------------------------------------------

        private void InitializeFreeInfo()
        {
            // The flag is set before the page checks. If licensePage is still null or not a
            // StackPanel, the card is not added and later calls return here as well.
            if (freeInfoInitialized)
            {
                return;
            }

            freeInfoInitialized = true;

            if (licensePage == null)
            {
                return;
            }

            // The card can only be inserted when the licence page's direct content is a
            // StackPanel; any other content type leaves the page unchanged.
            StackPanel licenseRoot = licensePage.Content as StackPanel;

            if (licenseRoot == null)
            {
                return;
            }

            Border registerCard = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(20, 30, 46)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(55, 80, 115)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(20),
                Margin = new Thickness(0, 0, 0, 16)
            };

            StackPanel content = new StackPanel();

            TextBlock title = new TextBlock
            {
                Text = "KOSTENLOSE NUTZUNG",
                FontSize = 15,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(121, 178, 255)),
                Margin = new Thickness(0, 0, 0, 8)
            };

            TextBlock body = new TextBlock
            {
                Text =
                    "PC Guard Free ist kostenlos. Für die Nutzung von PC Guard ist jedoch ein kostenloses PC-Guard-Konto erforderlich.",
                FontSize = 13,
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            };

            TextBlock details = new TextBlock
            {
                Text =
                    "Nach der Anmeldung stehen die enthaltenen Free-Funktionen sofort zur Verfügung. " +
                    "Für erweiterte Diagnose-, Reparatur- und Analysefunktionen ist PC Guard Pro erforderlich.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(165, 175, 195)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            };

            StackPanel list = new StackPanel();
            list.Children.Add(CreateFreeInfoRow("✓", "Kostenloses PC-Guard-Konto"));
            list.Children.Add(CreateFreeInfoRow("✓", "Keine Zahlung für Free Version erforderlich"));
            list.Children.Add(CreateFreeInfoRow("✓", "Free-Funktionen direkt nach der Anmeldung"));

            content.Children.Add(title);
            content.Children.Add(body);
            content.Children.Add(details);
            content.Children.Add(list);
            registerCard.Child = content;

            // Puts the card at position 2 of the page's children. When fewer children exist the
            // index is reduced to the count, which appends it: with one child the index becomes 1
            // and the card goes at the end.
            int insertIndex = 2;

            if (licenseRoot.Children.Count < insertIndex)
            {
                insertIndex = licenseRoot.Children.Count;
            }

            licenseRoot.Children.Insert(insertIndex, registerCard);
        }

        /// <summary>
        /// Builds one two-column row: a fixed 28-unit column for the symbol and a star column for
        /// the text, which wraps in the remaining width.
        /// </summary>
        private UIElement CreateFreeInfoRow(string symbol, string text)
        {
            Grid row = new Grid
            {
                Margin = new Thickness(0, 3, 0, 3)
            };

            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(28)
            });

            row.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star)
            });

            TextBlock symbolText = new TextBlock
            {
                Text = symbol,
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(Color.FromRgb(90, 210, 140)),
                VerticalAlignment = VerticalAlignment.Top
            };

            Grid.SetColumn(symbolText, 0);

            TextBlock bodyText = new TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(190, 200, 215)),
                TextWrapping = TextWrapping.Wrap,
                VerticalAlignment = VerticalAlignment.Top
            };

            Grid.SetColumn(bodyText, 1);

            row.Children.Add(symbolText);
            row.Children.Add(bodyText);

            return row;
        }

        // ------------------------------------------------------------
        // Rechtliche Seiten innerhalb der Dashboard-Ansicht
        // ------------------------------------------------------------

        private void InitializeLegalPages()
        {
            // Unlike InitializeFreeInfo, the flag is set only after both parent lookups succeed,
            // so a call made before the menu or dashboard is in place adds nothing and can be
            // repeated later.
            if (legalPagesInitialized)
            {
                return;
            }

            // The legal buttons go into the same StackPanel that holds ReportButton, so they show
            // up as entries in the existing menu.
            StackPanel menuPanel = ReportButton.Parent as StackPanel;

            if (menuPanel == null)
            {
                return;
            }

            // The pages are added to the grid that holds DashboardPage, so they share its area.
            Grid dashboardGrid = DashboardPage.Parent as Grid;

            if (dashboardGrid == null)
            {
                return;
            }

            legalPagesInitialized = true;

            contactButton = CreateLegalNavigationButton("✉   Kontakt", ContactButton_Click);
            imprintButton = CreateLegalNavigationButton("⚖   Impressum", ImprintButton_Click);
            privacyButton = CreateLegalNavigationButton("▣   Datenschutz", PrivacyButton_Click);
            termsButton = CreateLegalNavigationButton("▤   AGB", TermsButton_Click);

            menuPanel.Children.Add(contactButton);
            menuPanel.Children.Add(imprintButton);
            menuPanel.Children.Add(privacyButton);
            menuPanel.Children.Add(termsButton);

            contactPage = CreateContactPage();
            imprintPage = CreateImprintPage();
            privacyPage = CreatePrivacyPage();
            termsPage = CreateTermsPage();

            dashboardGrid.Children.Add(contactPage);
            dashboardGrid.Children.Add(imprintPage);
            dashboardGrid.Children.Add(privacyPage);
            dashboardGrid.Children.Add(termsPage);

            // PreviewMouseDown tunnels down from the panel, so this handler sees every press in
            // the menu before the pressed button handles it.
            menuPanel.PreviewMouseDown += LegalMenu_PreviewMouseDown;
        }

        private Button CreateLegalNavigationButton(
            string text,
            RoutedEventHandler clickHandler)
        {
            // FindResource throws if the style key cannot be found; the "as Style" cast only turns
            // a resource of the wrong type into null.
            Button button = new Button
            {
                Content = text,
                Style = FindResource("MenuButtonStyle") as Style
            };

            button.Click += clickHandler;

            return button;
        }

        /// <summary>
        /// Any mouse press on the menu panel that is not inside one of the four legal buttons calls
        /// HideLegalPages, so choosing another menu entry also leaves the legal view.
        /// </summary>
        private void LegalMenu_PreviewMouseDown(
            object sender,
            System.Windows.Input.MouseButtonEventArgs e)
        {
            DependencyObject source = e.OriginalSource as DependencyObject;

            if (source == null)
            {
                return;
            }

            // Presses on a legal button return here, so HideLegalPages does not run for them and
            // the button's own Click handler shows its page.
            if (IsInsideButton(source, contactButton) ||
                IsInsideButton(source, imprintButton) ||
                IsInsideButton(source, privacyButton) ||
                IsInsideButton(source, termsButton))
            {
                return;
            }

            HideLegalPages();
        }

        /// <summary>
        /// Walks up the visual tree from the pressed element. A press on the text inside a button
        /// therefore still counts as inside that button. A null button, before the legal pages
        /// exist, never matches.
        /// </summary>
        private bool IsInsideButton(DependencyObject source, Button button)
        {
            if (button == null)
            {
                return false;
            }

            DependencyObject current = source;

            while (current != null)
            {
                if (current == button)
                {
                    return true;
                }

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        /// <summary>
        /// Hands the contact page and its button to ShowLegalPage; the page and button fields are
        /// filled by InitializeLegalPages.
        /// </summary>
        private void ContactButton_Click(object sender, RoutedEventArgs e)
        {
            ShowLegalPage(contactPage, contactButton);
        }

        /// <summary>
        /// Builds the page as a ScrollViewer around a StackPanel of header, cards and notice. Each
        /// page is built once in InitializeLegalPages and then kept.
        /// </summary>
        private ScrollViewer CreateContactPage()
        {
            ScrollViewer viewer = CreateLegalViewer();
            StackPanel root = CreateLegalRoot();

            root.Children.Add(CreateLegalHeader(
                "Kontakt",
                "Du möchtest PC Guard einsetzen, hast Fragen oder benötigst Unterstützung."));

            root.Children.Add(CreateLegalCard(
                "NORDLICHT TECHNIK",
                "Max Beispiel",
                "PC- und IT-Service aus Musterstadt."));

            root.Children.Add(CreateLegalCard(
                "ANSCHRIFT",
                "Nordlicht Technik",
                "Musterstraße 1\n12345 Musterstadt\nDeutschland"));

            Border contact = CreateLegalCard(
                "KONTAKTMÖGLICHKEITEN",
                "Direkter Kontakt",
                "Telefon: 0000 0000000\nE-Mail: kontakt@nordlicht-technik.example\nWebsite: www.nordlicht-technik.example");

            // The action buttons are added only when the card's child is a StackPanel; with any
            // other child the card is shown without them.
            if (contact.Child is StackPanel contactPanel)
            {
                Button mailButton = CreateLegalActionButton("E-MAIL KONTAKTIEREN");
                // Each button's lambda passes a fixed address to OpenExternal when clicked.
                mailButton.Click += (s, e) => OpenExternal("mailto:kontakt@nordlicht-technik.example");
                contactPanel.Children.Add(mailButton);

                Button webButton = CreateLegalActionButton("WEBSITE ÖFFNEN");
                webButton.Click += (s, e) => OpenExternal("https://www.nordlicht-technik.example");
                contactPanel.Children.Add(webButton);
            }

            root.Children.Add(contact);

            root.Children.Add(CreateLegalNotice(
                "Hinweis",
                "PC Guard wird von Nordlicht Technik bereitgestellt. Bei technischen Problemen mit PC Guard können die oben genannten Kontaktmöglichkeiten genutzt werden."));

            viewer.Content = root;

            return viewer;
        }

        /// <summary>
        /// Hands the imprint page and its button to ShowLegalPage.
        /// </summary>
        private void ImprintButton_Click(object sender, RoutedEventArgs e)
        {
            ShowLegalPage(imprintPage, imprintButton);
        }

        /// <summary>
        /// Same layout as the contact page: header, five fixed-text cards and a closing notice
        /// inside a scrollable panel.
        /// </summary>
        private ScrollViewer CreateImprintPage()
        {
            ScrollViewer viewer = CreateLegalViewer();
            StackPanel root = CreateLegalRoot();

            root.Children.Add(CreateLegalHeader(
                "Impressum",
                "Anbieterkennzeichnung für PC Guard und Nordlicht Technik."));

            root.Children.Add(CreateLegalCard(
                "ANGABEN GEMÄSS § 5 DDG",
                "Nordlicht Technik",
                "Inhaber: Max Beispiel\nMusterstraße 1\n12345 Musterstadt\nDeutschland"));

            root.Children.Add(CreateLegalCard(
                "KONTAKT",
                "Elektronische Kontaktaufnahme",
                "Telefon: 0000 0000000\nE-Mail: kontakt@nordlicht-technik.example\nWebsite: www.nordlicht-technik.example"));

            root.Children.Add(CreateLegalCard(
                "UNTERNEHMENSFORM",
                "Einzelunternehmen",
                "Nordlicht Technik wird als Einzelunternehmen betrieben."));

            root.Children.Add(CreateLegalCard(
                "UMSATZSTEUER",
                "Kleinunternehmerregelung",
                "Es gilt die Kleinunternehmerregelung gemäß § 19 UStG. Es wird keine Umsatzsteuer ausgewiesen."));

            root.Children.Add(CreateLegalCard(
                "VERANTWORTLICH",
                "Inhaltlich Verantwortlicher",
                "Max Beispiel\nMusterstraße 1\n12345 Musterstadt\nDeutschland"));

            root.Children.Add(CreateLegalNotice(
                "Hinweis",
                "Die Angaben dieser Seite sollten vor der Veröffentlichung der finalen PC-Guard-Version nochmals auf Vollständigkeit und Aktualität geprüft werden."));

            viewer.Content = root;

            return viewer;
        }

        /// <summary>
        /// Hands the privacy page and its button to ShowLegalPage.
        /// </summary>
        private void PrivacyButton_Click(object sender, RoutedEventArgs e)
        {
            ShowLegalPage(privacyPage, privacyButton);
        }

        /// <summary>
        /// Numbered fixed-text cards follow the header in the order in which they are added, and
        /// the notice comes last.
        /// </summary>
        private ScrollViewer CreatePrivacyPage()
        {
            ScrollViewer viewer = CreateLegalViewer();
            StackPanel root = CreateLegalRoot();

            root.Children.Add(CreateLegalHeader(
                "Datenschutz",
                "Informationen zur Verarbeitung von Daten durch PC Guard."));

            root.Children.Add(CreateLegalCard(
                "1. VERANTWORTLICHER",
                "Nordlicht Technik",
                "Max Beispiel\nMusterstraße 1\n12345 Musterstadt\nE-Mail: kontakt@nordlicht-technik.example"));

            root.Children.Add(CreateLegalCard(
                "2. LOKALE SYSTEMDIAGNOSE",
                "Technische Systeminformationen",
                "PC Guard kann technische Informationen des lokalen Windows-Systems ermitteln. Dazu können unter anderem Windows-Version, Hardwareinformationen, Laufwerke, Netzwerkstatus, Sicherheitsstatus, Windows-Update-Informationen und Windows-Ereignisse gehören."));

            root.Children.Add(CreateLegalCard(
                "3. DIAGNOSE UND PROTOKOLLIERUNG",
                "Technische Prüfungen",
                "PC Guard kann Diagnoseergebnisse und durch den Benutzer ausgelöste Reparaturmaßnahmen während der laufenden Programmnutzung anzeigen und protokollieren."));

            root.Children.Add(CreateLegalCard(
                "4. DATENÜBERTRAGUNG",
                "Lokale Verarbeitung",
                "Die in PC Guard vorhandenen lokalen Diagnosefunktionen sind grundsätzlich für die Verarbeitung auf dem verwendeten Windows-PC vorgesehen. Eine Übertragung an Nordlicht Technik erfolgt nicht allein dadurch, dass eine lokale Diagnose durchgeführt wird."));

            root.Children.Add(CreateLegalCard(
                "5. KONTAKTAUFNAHME",
                "Kontakt per E-Mail",
                "Wenn du Nordlicht Technik per E-Mail kontaktierst, werden die von dir übermittelten Angaben zur Bearbeitung deiner Anfrage verwendet."));

            root.Children.Add(CreateLegalCard(
                "6. EXTERNE DIENSTE",
                "Drittanbieter",
                "Sollten zukünftig externe Dienste, Cloud-Dienste oder KI-Dienste in PC Guard integriert werden, müssen deren Datenverarbeitungen vor Veröffentlichung dieser Version entsprechend ergänzt und transparent beschrieben werden."));

            root.Children.Add(CreateLegalCard(
                "7. RECHTE BETROFFENER PERSONEN",
                "Datenschutzrechte",
                "Betroffene Personen können, soweit die gesetzlichen Voraussetzungen erfüllt sind, insbesondere Rechte auf Auskunft, Berichtigung, Löschung, Einschränkung der Verarbeitung und Widerspruch geltend machen."));

            root.Children.Add(CreateLegalNotice(
                "Wichtiger Hinweis",
                "Diese Seite ist eine technische Grundlage für die PC-Guard-Anwendung. Vor einer kommerziellen Veröffentlichung sollte die Datenschutzerklärung an die tatsächlich verwendeten Dienste, Speicherorte und Datenflüsse angepasst und rechtlich geprüft werden."));

            viewer.Content = root;

            return viewer;
        }

        /// <summary>
        /// Hands the terms page and its button to ShowLegalPage.
        /// </summary>
        private void TermsButton_Click(object sender, RoutedEventArgs e)
        {
            ShowLegalPage(termsPage, termsButton);
        }
    }
}
