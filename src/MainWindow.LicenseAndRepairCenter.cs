/*
 * Adds the code-built parts of the main window's license and repair areas and keeps them tied into
 * the existing sidebar navigation. License option cards, feature rows and a styled action button
 * come from factory methods that return new elements on every call. A 15-second DispatcherTimer
 * keeps calling GetMeAsync with the session token and applies each successful answer to the
 * license page and the protected navigation. The repair center adds a sidebar button and a
 * collapsed page to the root grid. Building a plan runs AnalyzeWindowsEvents on a worker thread,
 * writes a report to the log box, and enables automatic repair only when the plan has entries.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace PCGuard.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns a new bordered card with the title and price on one header row and the wrapped
    /// description below, so each call yields an element that can be placed in exactly one parent.
    /// </summary>
    private Border CreateLicenseOption(string title,string price,string description)
    {
        var border=new Border{
            Background=new SolidColorBrush(Color.FromRgb(24,34,51)),
            BorderBrush=new SolidColorBrush(Color.FromRgb(45,61,86)),
            BorderThickness=new Thickness(1),
            CornerRadius=new CornerRadius(8),
            Margin=new Thickness(0,0,0,10),
            Padding=new Thickness(14)
        };

        var stack=new StackPanel();

        // Name is docked left and price right; because a DockPanel's last child fills the
        // remaining space by default, the price's right alignment is what pins it to the card's
        // right edge.
        var header=new DockPanel();

        var name=new TextBlock{
            Text=title,
            FontSize=15,
            FontWeight=FontWeights.Bold,
            Foreground=Brushes.White
        };
        DockPanel.SetDock(name,Dock.Left);
        header.Children.Add(name);

        var priceText=new TextBlock{
            Text=price,
            FontSize=15,
            FontWeight=FontWeights.Bold,
            Foreground=BlueBrush,
            HorizontalAlignment=HorizontalAlignment.Right
        };
        DockPanel.SetDock(priceText,Dock.Right);
        header.Children.Add(priceText);

        stack.Children.Add(header);

        var desc=new TextBlock{
            Text=description,
            FontSize=11,
            Foreground=new SolidColorBrush(Color.FromRgb(150,165,185)),
            TextWrapping=TextWrapping.Wrap,
            Margin=new Thickness(0,6,0,0)
        };
        stack.Children.Add(desc);

        border.Child=stack;

        return border;
    }

    /// <summary>
    /// Builds a left-aligned action button whose colours live in a per-button Style, so hover,
    /// pressed and disabled triggers can change them.
    /// </summary>
    private Button CreateLicenseActionButton(string text)
    {
        var button=new Button
        {
            Content=text,
            Height=40,
            Padding=new Thickness(18,8,18,8),
            FontSize=12,
            FontWeight=FontWeights.Bold,
            BorderThickness=new Thickness(0),
            HorizontalAlignment=HorizontalAlignment.Left,
            Cursor=Cursors.Hand
        };

        // Background and Foreground are set through style setters rather than on the button
        // itself, because a locally set value outranks style triggers and would freeze the colour
        // in every state.
        var style=new Style(typeof(Button));
        // BackgroundProperty, ForegroundProperty and IsMouseOverProperty resolve through the
        // window's inherited Control and UIElement members, which are the same dependency
        // properties a Button uses.
        style.Setters.Add(new Setter(BackgroundProperty,new SolidColorBrush(Color.FromRgb(40,100,232))));
        style.Setters.Add(new Setter(ForegroundProperty,Brushes.White));

        var hover=new Trigger
        {
            Property=IsMouseOverProperty,
            Value=true
        };

        hover.Setters.Add(new Setter(
            BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(55,115,245))));

        style.Triggers.Add(hover);

        // When several triggers match, the one added later wins; pressing normally also means
        // hovering, so adding pressed after hover lets the pressed colour show.
        var pressed=new Trigger
        {
            Property=Button.IsPressedProperty,
            Value=true
        };

        pressed.Setters.Add(new Setter(
            BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(32,82,195))));

        style.Triggers.Add(pressed);

        // Added last so the disabled colours and the arrow cursor override the other states and
        // the button's own Hand cursor.
        var disabled=new Trigger
        {
            Property=IsEnabledProperty,
            Value=false
        };

        disabled.Setters.Add(new Setter(
            BackgroundProperty,
            new SolidColorBrush(Color.FromRgb(37,50,74))));

        disabled.Setters.Add(new Setter(
            ForegroundProperty,
            new SolidColorBrush(Color.FromRgb(127,140,163))));

        disabled.Setters.Add(new Setter(
            CursorProperty,
            Cursors.Arrow));

        style.Triggers.Add(disabled);

        button.Style=style;

        return button;
    }

    /// <summary>
    /// Appends one two-column row to the given panel: a 55-pixel badge column and a star column
    /// that takes the rest of the width for the label.
    /// </summary>
    private void AddFeature(Panel parent,string badge,string text)
    {
        var grid=new Grid();
        grid.Margin=new Thickness(0,0,0,8);

        grid.ColumnDefinitions.Add(
            new ColumnDefinition{
                Width=new System.Windows.GridLength(55)
            });

        grid.ColumnDefinitions.Add(
            new ColumnDefinition
            {
                Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)
            });

        // Only the exact, case-sensitive text "PRO" gets the blue badge; any other badge, such as
        // "pro" or an empty string, gets the green one.
        var badgeArea=new Border{
         Background=badge=="PRO"
             ? new SolidColorBrush(Color.FromRgb(40,100,232))
             : new SolidColorBrush(Color.FromRgb(30,100,70)),
         CornerRadius=new CornerRadius(4),
         Padding=new Thickness(5,3,5,3),
         HorizontalAlignment=HorizontalAlignment.Left
        };

        badgeArea.Child=new TextBlock{
            Text=badge,
            FontSize=9,
            FontWeight=FontWeights.Bold,
            Foreground=Brushes.White
        };

        Grid.SetColumn(badgeArea,0);
        grid.Children.Add(badgeArea);

        var label=new TextBlock{
            Text=text,
            FontSize=12,
            Foreground=Brushes.White,
            VerticalAlignment=VerticalAlignment.Center
        };

        Grid.SetColumn(label,1);
        grid.Children.Add(label);

        parent.Children.Add(grid);
    }

    /// <summary>
    /// The flag makes this run once, so repeated calls never stack timers or Tick handlers. The
    /// first automatic refresh happens only after the first 15-second interval, not at start.
    /// </summary>
    private void InitializeLicenseAutoRefresh()
    {
        if(licenseAutoRefreshInitialized)
            return;

        licenseAutoRefreshInitialized=true;

        // A DispatcherTimer raises Tick on the UI thread, so the refresh below may touch controls
        // without marshalling.
        licenseAutoRefreshTimer=new DispatcherTimer();
        licenseAutoRefreshTimer.Interval=
            TimeSpan.FromSeconds(15);

        licenseAutoRefreshTimer.Tick+=
            LicenseAutoRefreshTimer_Tick;

        licenseAutoRefreshTimer.Start();
    }

    /// <summary>
    /// Exceptions cannot leave this async void handler through the awaited refresh, because that
    /// method handles every exception inside its try block.
    /// </summary>
    private async void LicenseAutoRefreshTimer_Tick(
        object? sender,
        EventArgs e)
    {
        await RefreshLicenseAutomaticallyAsync();
    }

    /// <summary>
    /// Refreshes the license view only when a session token exists and no other refresh is still in
    /// progress.
    /// </summary>
    private async Task RefreshLicenseAutomaticallyAsync()
    {
        if(string.IsNullOrWhiteSpace(
            licenseSessionToken))
            return;

        // Ticks keep coming while a slow GetMeAsync call is awaited; this flag makes such
        // overlapping ticks return at once instead of starting a second request.
        if(licenseRefreshRunning)
            return;

        licenseRefreshRunning=true;

        try
        {
            var me=
                await GetMeAsync(
                    licenseSessionToken);

            // A null response, a response without Success, or one without a User leaves the
            // current license display as it is; the finally block still clears the running flag.
            if(me==null ||
               !me.Success ||
               me.User==null)
            {
                return;
            }

            // Applying the response comes before the page and navigation updates, so they run
            // after the new account information has been applied.
            ApplyMeInformation(me);

            UpdateLicensePage();

            UpdateProtectedNavigation();
        }
        catch
        {
        }
        finally
        {
            // Reset in finally so that an early return or an exception never blocks every later
            // refresh.
            licenseRefreshRunning=false;
        }
    }

    /// <summary>
    /// Runs once and hooks every known navigation button so that leaving for another page collapses
    /// the license page.
    /// </summary>
    private void InitializeLicenseNavigation()
    {
        if(licenseNavigationInitialized)
            return;

        licenseNavigationInitialized=true;

        DashboardButton.Click+=
            NavigationHidesLicensePage;

        SystemButton.Click+=
            NavigationHidesLicensePage;

        SecurityButton.Click+=
            NavigationHidesLicensePage;

        UpdatesButton.Click+=
            NavigationHidesLicensePage;

        MaintenanceButton.Click+=
            NavigationHidesLicensePage;

        NetworkButton.Click+=
            NavigationHidesLicensePage;

        ReportButton.Click+=
            NavigationHidesLicensePage;

        // The repair button exists only after InitializeRepairCenter has succeeded; if this runs
        // earlier, the button can still be reached through the sidebar scan below, provided it
        // sits in the same panel.
        if(repairCenterButton!=null)
        {
            repairCenterButton.Click+=
                NavigationHidesLicensePage;
        }

        AttachSidebarNavigationHandlers();
    }

    /// <summary>
    /// Finds the nearest StackPanel above the license button in the visual tree and hooks every
    /// other button in it, which also covers buttons that were not named above.
    /// </summary>
    private void AttachSidebarNavigationHandlers()
    {
        try
        {
            if(licenseButton==null)
                return;

            // If the license button is not yet in the visual tree, there is no parent, the loop
            // ends on null and nothing is hooked.
            var parent=
                VisualTreeHelper.GetParent(
                    licenseButton);

            while(parent!=null &&
                  parent is not StackPanel)
            {
                parent=
                    VisualTreeHelper.GetParent(
                        parent);
            }

            if(parent is not StackPanel panel)
                return;

            foreach(var child in panel.Children)
            {
                if(child is Button button &&
                   button!=licenseButton)
                {
                    // Removing before adding leaves exactly one subscription, even for buttons
                    // already hooked above or on repeated calls, so one click never runs the
                    // handler twice.
                    button.Click-=
                        NavigationHidesLicensePage;

                    button.Click+=
                        NavigationHidesLicensePage;
                }
            }
        }
        catch
        {
        }
    }

    private void NavigationHidesLicensePage(
        object sender,
        RoutedEventArgs e)
    {
        HideLicensePage();
    }

    /// <summary>
    /// Both checks let this be called before the license page or its button has been created;
    /// clearing the background removes the button's active highlight.
    /// </summary>
    private void HideLicensePage()
    {
        if(licensePage!=null)
        {
            licensePage.Visibility=
                Visibility.Collapsed;
        }

        if(licenseButton!=null)
        {
            licenseButton.Background=
                Brushes.Transparent;
        }
    }

    /// <summary>
    /// Adds the repair sidebar button and its page once. The flag is set only after both the
    /// sidebar panel and the root grid are found, so an early call that fails can be repeated
    /// later.
    /// </summary>
    private void InitializeRepairCenter()
    {
        if(repairCenterInitialized)
            return;

        var sidebar=
            ReportButton.Parent as StackPanel;

        if(sidebar==null)
            return;

        var root=
            DashboardPage.Parent as Grid;

        if(root==null)
            return;

        repairCenterInitialized=true;

        repairCenterButton=
            new Button
            {
                Content="⚒   Reparatur",
                Style=
                    FindResource("MenuButtonStyle")
                    as Style
            };

        repairCenterButton.Click+=
            RepairCenterButton_Click;

        // Inserting at the report button's index moves the report button down one place, so the
        // repair entry appears directly above it. The append is a fallback for an index of -1.
        var insertIndex=
            sidebar.Children.IndexOf(ReportButton);

        if(insertIndex>=0)
        {
            sidebar.Children.Insert(
                insertIndex,
                repairCenterButton);
        }
        else
        {
            sidebar.Children.Add(
                repairCenterButton);
        }

        // The page starts collapsed (see CreateRepairCenterPage), so adding it to the root grid
        // shows nothing until the sidebar button is clicked.
        repairCenterPage=
            CreateRepairCenterPage();

        root.Children.Add(
            repairCenterPage);
    }

    /// <summary>
    /// Other pages are hidden before this page is shown, and the highlight is set after
    /// ResetNavigationButtons, so it is the last background given to the repair button.
    /// </summary>
    private void RepairCenterButton_Click(
        object sender,
        RoutedEventArgs e)
    {
        if(repairCenterPage==null)
            return;

        HideAllPages();

        repairCenterPage.Visibility=
            Visibility.Visible;

        ResetNavigationButtons();

        if(repairCenterButton!=null)
        {
            repairCenterButton.Background=
                ActiveMenuBrush;
        }
    }

    /// <summary>
    /// Builds the scrollable repair page as four cards in a column: plan and start buttons, the
    /// list of possible repairs, the read-only log, and the safety notice. It also stores the
    /// status text, log box and repair button in fields for AnalyzeRepairPlan.
    /// </summary>
    private ScrollViewer CreateRepairCenterPage()
    {
        var root=
            new ScrollViewer
            {
                VerticalScrollBarVisibility=
                    ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility=
                    ScrollBarVisibility.Disabled,
                Visibility=Visibility.Collapsed
            };

        var panel=
            new StackPanel
            {
                Margin=
                    new Thickness(
                        34,
                        30,
                        34,
                        35)
            };

        panel.Children.Add(
            new TextBlock
            {
                Text="Reparatur",
                FontSize=27,
                FontWeight=FontWeights.Bold,
                Foreground=Brushes.White
            });

        panel.Children.Add(
            new TextBlock
            {
                Text=
                    "PC Guard analysiert erkannte Probleme und führt sichere Reparaturmaßnahmen aus.",
                FontSize=13,
                Foreground=
                    new SolidColorBrush(
                        Color.FromRgb(121,178,255)),
                Margin=
                    new Thickness(0,5,0,24),
                TextWrapping=
                    TextWrapping.Wrap
            });

        // card and content are reused for each of the four cards; each card gets its own new
        // StackPanel before the variables are overwritten.
        var card=
            CreateRepairCard();

        var content=
            new StackPanel();

        content.Children.Add(
            CreateRepairTitle(
                "SMART REPAIR"));

        content.Children.Add(
            new TextBlock
            {
                Text=
                    "PC Guard untersucht zunächst die Windows-Ereignisse und erstellt daraus einen Reparaturplan. Es werden nur Maßnahmen vorgeschlagen, die zum erkannten Problem passen.",
                Foreground=
                    new SolidColorBrush(
                        Color.FromRgb(175,197,232)),
                FontSize=13,
                TextWrapping=
                    TextWrapping.Wrap,
                Margin=
                    new Thickness(0,5,0,15)
            });

        repairStatusText=
            new TextBlock
            {
                Text=
                    "Noch keine Reparaturanalyse durchgeführt.",
                Foreground=
                    new SolidColorBrush(
                        Color.FromRgb(255,190,60)),
                FontSize=13,
                FontWeight=
                    FontWeights.SemiBold,
                TextWrapping=
                    TextWrapping.Wrap,
                Margin=
                    new Thickness(0,0,0,15)
            };

        content.Children.Add(
            repairStatusText);

        var analyzeButton=
            CreateRepairButton(
                "REPARATURPLAN ERSTELLEN",
                null,
                true);

        analyzeButton.Click+=
            async(sender,args)=>
        {
            // The button stays disabled while the analysis runs, so repeated clicks cannot start
            // overlapping analyses; finally re-enables it on success and on failure.
            analyzeButton.IsEnabled=false;

            try
            {
                await AnalyzeRepairPlan();
            }
            finally
            {
                analyzeButton.IsEnabled=true;
            }
        };

        content.Children.Add(
            analyzeButton);

        autoRepairButton=
            CreateRepairButton(
                "AUTOMATISCHE FEHLERBEHEBUNG STARTEN",
                null,
                true);

        autoRepairButton.Margin=
            new Thickness(0,10,0,0);

        // Starts disabled and is enabled only by AnalyzeRepairPlan when it finds at least one
        // matching repair.
        autoRepairButton.IsEnabled=false;

        autoRepairButton.Click+=
            async(sender,args)=>
        {
            await StartAutomaticRepair();
        };

        content.Children.Add(
            autoRepairButton);

        card.Child=content;

        panel.Children.Add(card);

        card=
            CreateRepairCard();

        content=
            new StackPanel();

        content.Children.Add(
            CreateRepairTitle(
                "VERFÜGBARE REPARATURMASSNAHMEN"));

        content.Children.Add(
            CreateRepairAction(
                "SYSTEMDATEIEN",
                "DISM + SFC",
                "Prüft und repariert den Windows-Komponentenstore und geschützte Systemdateien."));

        content.Children.Add(
            CreateRepairAction(
                "WINDOWS UPDATE",
                "Update-Dienste prüfen",
                "Prüft relevante Windows-Update-Dienste und startet sie bei Bedarf neu."));

        content.Children.Add(
            CreateRepairAction(
                "NETZWERK",
                "DNS / Winsock",
                "Leert den DNS-Cache und kann den Winsock-Netzwerkstack zurücksetzen."));

        content.Children.Add(
            CreateRepairAction(
                "SYSTEM",
                "Neustartprüfung",
                "Prüft nach Reparaturen, ob ein Windows-Neustart erforderlich sein könnte."));

        card.Child=content;

        panel.Children.Add(card);

        card=
            CreateRepairCard();

        content=
            new StackPanel();

        content.Children.Add(
            CreateRepairTitle(
                "REPARATURPROTOKOLL"));

        // Read-only but multi-line, so the report's line breaks show. The height is limited to 230
        // to 400 pixels, and the vertical scrollbar handles longer logs.
        repairLogText=
            new TextBox
            {
                Text=
                    "Noch keine Reparatur durchgeführt.",
                IsReadOnly=true,
                AcceptsReturn=true,
                TextWrapping=
                    TextWrapping.Wrap,
                VerticalScrollBarVisibility=
                    ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility=
                    ScrollBarVisibility.Disabled,
                Background=
                    new SolidColorBrush(
                        Color.FromRgb(
                            13,
                            27,
                            49)),
                Foreground=
                    Brushes.White,
                BorderBrush=
                    new SolidColorBrush(
                        Color.FromRgb(
                            38,
                            59,
                            94)),
                Padding=
                    new Thickness(12),
                MinHeight=230,
                MaxHeight=400,
                Margin=
                    new Thickness(0,10,0,0)
            };

        content.Children.Add(
            repairLogText);

        card.Child=content;

        panel.Children.Add(card);

        card=
            CreateRepairCard();

        content=
            new StackPanel();

        content.Children.Add(
            CreateRepairTitle(
                "SICHERHEIT"));

        content.Children.Add(
            new TextBlock
            {
                Text=
                    "PC Guard führt keine Reparatur ohne Bestätigung durch. Systemrelevante Maßnahmen können eine Administratorbestätigung durch Windows erfordern. Netzwerkreparaturen können die aktuelle Verbindung kurzzeitig unterbrechen.",
                Foreground=
                    new SolidColorBrush(
                        Color.FromRgb(
                            150,
                            174,
                            210)),
                FontSize=12,
                TextWrapping=
                    TextWrapping.Wrap
            });

        card.Child=content;

        panel.Children.Add(card);

        root.Content=panel;

        return root;
    }


    /// <summary>
    /// Requires CreateRepairCenterPage to have run, since without the status text or repair button
    /// it returns at once. Any exception in the analysis, the plan or the report replaces the
    /// report with an error and disables the repair button.
    /// </summary>
    private async Task AnalyzeRepairPlan()
    {
        if(repairStatusText==null)
            return;

        if(autoRepairButton==null)
            return;

        repairStatusText.Text=
            "PC Guard analysiert die aktuellen Windows-Ereignisse...";

        repairStatusText.Foreground=
            BlueBrush;

        try
        {
            // The event analysis runs on a thread-pool thread so the window stays responsive; the
            // await resumes on the UI thread, so the control updates below run there.
            var diagnostic=
                await Task.Run(
                    AnalyzeWindowsEvents);

            var plan=
                BuildRepairPlan(
                    diagnostic);

            var report=
                new StringBuilder();

            report.AppendLine(
                "REPARATURPLAN");

            report.AppendLine(
                "==============================================");

            report.AppendLine();

            report.AppendLine(
                $"Gefundene Fehlerereignisse: {diagnostic.ErrorCount}");

            report.AppendLine(
                $"Gefundene Warnungen: {diagnostic.WarningCount}");

            report.AppendLine(
                $"Kritische Ereignisse: {diagnostic.CriticalCount}");

            report.AppendLine();

            // An empty plan still gets a report with the three counts, followed by advice instead
            // of a list of measures.
            if(plan.Count==0)
            {
                report.AppendLine(
                    "Keine automatisierbare Reparatur wurde anhand der aktuellen Diagnose eindeutig erkannt.");

                report.AppendLine();

                report.AppendLine(
                    "Die Ereignisse sollten zunächst technisch untersucht werden.");
            }
            else
            {
                report.AppendLine(
                    "VORGESCHLAGENE MASSNAHMEN");

                report.AppendLine(
                    "----------------------------------------------");

                foreach(var item in plan)
                {
                    report.AppendLine(
                        $"• {item.Title}");

                    report.AppendLine(
                        $"  {item.Description}");

                    report.AppendLine();
                }

                report.AppendLine(
                    "Die Maßnahmen werden erst nach Bestätigung ausgeführt.");
            }

            if(repairLogText!=null)
            {
                repairLogText.Text=
                    report.ToString();
            }

            // For example, a plan with 2 entries shows "2 passende Reparaturmaßnahme(n) wurden
            // erkannt." in orange and enables automatic repair; 0 entries shows green text and
            // keeps automatic repair disabled.
            if(plan.Count>0)
            {
                repairStatusText.Text=
                    $"{plan.Count} passende Reparaturmaßnahme(n) wurden erkannt.";

                repairStatusText.Foreground=
                    OrangeBrush;
                autoRepairButton.IsEnabled=true;
            }
            else
            {
                repairStatusText.Text=
                    "Keine eindeutige automatische Reparatur erforderlich.";

                repairStatusText.Foreground=
                    GreenBrush;

                autoRepairButton.IsEnabled=false;
            }

            // This runs inside the try block, so if logging throws, the catch replaces the
            // finished report with the error text and disables automatic repair.
            LogEnhancement(
                $"Reparaturplan erstellt: {plan.Count} Maßnahme(n).");
        }
        catch(Exception ex)
        {
            repairStatusText.Text=
                "Die Reparaturanalyse konnte nicht durchgeführt werden.";

            repairStatusText.Foreground=
                RedBrush;

            if(repairLogText!=null)
            {
                repairLogText.Text=
                    "FEHLER\r\n"+
                    "==============================================\r\n\r\n"+
                    ex.Message;
            }

            // Automatic repair stays off after a failed analysis, so it can never run from a plan
            // that was not completed.
            autoRepairButton.IsEnabled=false;
        }
    }

}
