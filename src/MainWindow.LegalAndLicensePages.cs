/*
 * Builds the in-app legal pages as WPF visual trees in code and switches which content page the
 * main window shows. Each page is a ScrollViewer that starts collapsed, holding a StackPanel with
 * a header, numbered cards and a closing notice. ShowLegalPage and OpenLicensePage show one page
 * after collapsing the others and resetting menu highlights, then highlight the matching menu
 * button. InitializeLicensePage runs once: it inserts an account menu button above ReportButton
 * and adds the licence page to the Grid that holds DashboardPage. OpenExternal hands a link or
 * path to the Windows shell and shows a warning box if that fails.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace PCGuard.App
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns the terms page still collapsed, so the caller must add it to the visual tree and
        /// reveal it through ShowLegalPage. Cards appear in the order they are added. The section
        /// numbers are typed into the category strings, so inserting a section means renumbering
        /// every later one by hand. The notice is added last so it always closes the page.
        /// </summary>
        private System.Windows.Controls.ScrollViewer CreateTermsPage()
        {
            var page = CreateLegalViewer();
            var root = CreateLegalRoot();

            root.Children.Add(CreateLegalHeader(
                "Allgemeine Geschäftsbedingungen",
                "Nutzungsbedingungen für PC Guard."));

            root.Children.Add(CreateLegalCard(
                "1. GELTUNGSBEREICH",
                "Allgemeines",
                "Diese Bedingungen gelten für die Nutzung der von Nordwind Technik bereitgestellten Software PC Guard, soweit zwischen Nordwind Technik und dem jeweiligen Vertragspartner nichts Abweichendes vereinbart wurde."));

            root.Children.Add(CreateLegalCard(
                "2. LEISTUNGSUMFANG",
                "PC Guard",
                "PC Guard stellt Funktionen zur Systemdiagnose, Sicherheitsprüfung, Updateprüfung, Wartung, Netzwerkdiagnose, Reparaturunterstützung und Berichterstellung bereit. Der konkrete Funktionsumfang kann je nach Version variieren."));

            root.Children.Add(CreateLegalCard(
                "3. DIAGNOSEERGEBNISSE",
                "Technische Einschätzungen",
                "Diagnoseergebnisse dienen der technischen Unterstützung und stellen keine Garantie dafür dar, dass ein bestimmter Hardware-, Software- oder Windows-Fehler vollständig erkannt wird."));

            root.Children.Add(CreateLegalCard(
                "4. REPARATURFUNKTIONEN",
                "Systemänderungen",
                "Funktionen, die Änderungen am Windows-System verursachen können, dürfen nur nach entsprechender Benutzerbestätigung ausgeführt werden. Für bestimmte Maßnahmen kann eine Administratorbestätigung durch Windows erforderlich sein."));

            root.Children.Add(CreateLegalCard(
                "5. DATENSICHERUNG",
                "Verantwortung des Nutzers",
                "Vor systemverändernden Maßnahmen sollte der Nutzer eine geeignete Datensicherung durchführen. PC Guard ersetzt keine regelmäßige Datensicherung."));

            root.Children.Add(CreateLegalCard(
                "6. SYSTEMVORAUSSETZUNGEN",
                "Windows",
                "Die Funktionsfähigkeit einzelner Funktionen hängt von der verwendeten Windows-Version, vorhandenen Systemkomponenten, Berechtigungen und installierten Diensten ab."));

            root.Children.Add(CreateLegalCard(
                "7. SOFTWAREÄNDERUNGEN",
                "Weiterentwicklung",
                "Nordwind Technik kann PC Guard technisch weiterentwickeln, Funktionen ändern, verbessern oder entfernen."));

            root.Children.Add(CreateLegalCard(
                "8. HAFTUNG",
                "Gesetzliche Haftungsregelungen",
                "Die Haftung richtet sich nach den gesetzlichen Vorschriften. Eine Haftungsbeschränkung gilt nur, soweit sie gesetzlich zulässig ist."));

            root.Children.Add(CreateLegalCard(
                "9. DATENSCHUTZ",
                "Verarbeitung personenbezogener Daten",
                "Für die Verarbeitung personenbezogener Daten gelten die jeweils bereitgestellten Datenschutzinformationen."));

            root.Children.Add(CreateLegalCard(
                "10. SCHLUSSBESTIMMUNGEN",
                "Rechtlicher Rahmen",
                "Es gelten die gesetzlichen Bestimmungen der Bundesrepublik Deutschland, soweit keine wirksame abweichende Vereinbarung getroffen wurde."));

            root.Children.Add(CreateLegalNotice(
                "Wichtiger Hinweis",
                "Diese AGB sind als Grundlage für die PC-Guard-Software formuliert. Vor einer entgeltlichen Vermarktung sollten sie auf das konkrete Geschäftsmodell, die Vertriebsform und die tatsächliche Nutzung von PC Guard abgestimmt und rechtlich geprüft werden."));

            // The viewer takes a single child, so the whole stack of header, cards and notice is
            // set as its content in one step.
            page.Content = root;
            return page;
        }

        /// <summary>
        /// Makes one legal page the only visible content page. If page is null the method returns
        /// before hiding anything, so the current page stays on screen. If button is null the page
        /// still opens but no menu entry is highlighted. Unlike OpenLicensePage it does not scroll
        /// to the top, so a reopened legal page keeps its earlier scroll position.
        /// </summary>
        private void ShowLegalPage(System.Windows.Controls.ScrollViewer page, System.Windows.Controls.Button button)
        {
            if (page == null)
            {
                return;
            }

            HideAllPages();
            // Collapses the four legal pages and clears their button backgrounds on top of
            // whatever HideAllPages hides.
            HideLegalPages();

            // HideLegalPages leaves the licence page and its button alone, so they are collapsed
            // and unhighlighted here. Each is null-checked because both stay null until
            // InitializeLicensePage succeeds.
            if (licensePage != null)
            {
                licensePage.Visibility = Visibility.Collapsed;
            }

            if (licenseButton != null)
            {
                licenseButton.Background = System.Windows.Media.Brushes.Transparent;
            }

            page.Visibility = Visibility.Visible;
            // The reset runs before the highlight is applied. In the other order the active brush
            // would be cleared straight away.
            ResetNavigationButtons();

            if (button != null)
            {
                button.Background = ActiveMenuBrush;
            }
        }

        /// <summary>
        /// Collapses the contact, imprint, privacy and terms pages and sets their menu buttons back
        /// to a transparent background. Every field is null-checked, so the method is a no-op for
        /// any page or button not yet created. Calling it when nothing is visible changes nothing.
        /// </summary>
        private void HideLegalPages()
        {
            if (contactPage != null)
            {
                contactPage.Visibility = Visibility.Collapsed;
            }

            if (imprintPage != null)
            {
                imprintPage.Visibility = Visibility.Collapsed;
            }

            if (privacyPage != null)
            {
                privacyPage.Visibility = Visibility.Collapsed;
            }

            if (termsPage != null)
            {
                termsPage.Visibility = Visibility.Collapsed;
            }

            if (contactButton != null)
            {
                contactButton.Background = System.Windows.Media.Brushes.Transparent;
            }

            if (imprintButton != null)
            {
                imprintButton.Background = System.Windows.Media.Brushes.Transparent;
            }

            if (privacyButton != null)
            {
                privacyButton.Background = System.Windows.Media.Brushes.Transparent;
            }

            if (termsButton != null)
            {
                termsButton.Background = System.Windows.Media.Brushes.Transparent;
            }
        }

        /// <summary>
        /// Vertical scrolling appears only when content is taller than the viewport. Horizontal
        /// scrolling is disabled, so the viewer gives its content the viewport width and the
        /// wrapping TextBlocks wrap instead of growing sideways. The viewer starts collapsed so
        /// that adding it to the content grid does not cover the page currently shown.
        /// </summary>
        private System.Windows.Controls.ScrollViewer CreateLegalViewer()
        {
            return new System.Windows.Controls.ScrollViewer
            {
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Disabled,
                Visibility = Visibility.Collapsed
            };
        }

        private System.Windows.Controls.StackPanel CreateLegalRoot()
        {
            // Margins are left 34, top 30, right 34, bottom 35, so text never touches the viewer
            // edges and the last card has space below it when scrolled to the end.
            return new System.Windows.Controls.StackPanel
            {
                Margin = new Thickness(34, 30, 34, 35)
            };
        }

        /// <summary>
        /// Stacks a 27-point bold white title above a wrapping light-blue subtitle. The subtitle's
        /// bottom margin of 24 spaces the header from the first card.
        /// </summary>
        private System.Windows.Controls.StackPanel CreateLegalHeader(string title, string subtitle)
        {
            var panel = new System.Windows.Controls.StackPanel();

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title,
                FontSize = 27,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White
            });

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = subtitle,
                FontSize = 13,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(121, 178, 255)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 5, 0, 24)
            });

            return panel;
        }

        /// <summary>
        /// Builds a rounded dark panel with three lines: a small bold category label, a 17-point
        /// title and the wrapping body text. The bottom margin of 18 spaces consecutive cards
        /// evenly in the parent StackPanel.
        /// </summary>
        private System.Windows.Controls.Border CreateLegalCard(string category, string title, string text)
        {
            var card = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(18, 30, 52)),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(24),
                Margin = new Thickness(0, 0, 0, 18)
            };

            var panel = new System.Windows.Controls.StackPanel();

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = category,
                FontSize = 10,
                FontWeight = FontWeights.Bold,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(121, 178, 255))
            });

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title,
                FontSize = 17,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                Margin = new Thickness(0, 5, 0, 8)
            });

            // A LineHeight of 22 for 13-point text gives long paragraphs extra line spacing.
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 13,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(175, 197, 232)),
                TextWrapping = TextWrapping.Wrap,
                LineHeight = 22
            });

            card.Child = panel;
            return card;
        }

        /// <summary>
        /// Same shape as a legal card but with a lighter background, 24,43,72 against the cards'
        /// 18,30,52, and only a title and a body. That sets the closing notice apart from the
        /// numbered sections.
        /// </summary>
        private System.Windows.Controls.Border CreateLegalNotice(string title, string text)
        {
            var border = new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(24, 43, 72)),
                CornerRadius = new CornerRadius(14),
                Padding = new Thickness(24),
                Margin = new Thickness(0, 0, 0, 18)
            };

            var panel = new System.Windows.Controls.StackPanel();

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = title.ToUpper(),
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Foreground = BlueBrush
            });

            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = text,
                FontSize = 12,
                Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(175, 197, 232)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 7, 0, 0)
            });

            border.Child = panel;
            return border;
        }

        /// <summary>
        /// Builds a full-width blue button for actions on legal pages. No Click handler is attached
        /// here, so the caller wires up what the button does.
        /// </summary>
        private System.Windows.Controls.Button CreateLegalActionButton(string text)
        {
            var button = new System.Windows.Controls.Button
            {
                Content = text,
                Height = 42,
                Margin = new Thickness(0, 10, 0, 0),
                HorizontalContentAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalContentAlignment = System.Windows.VerticalAlignment.Center,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = System.Windows.Media.Brushes.White,
                Background = BlueBrush,
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Hovering swaps in a fixed lighter blue, and leaving restores BlueBrush, so the
            // button always returns to the shared brush rather than to a stored earlier value.
            button.MouseEnter += (s, e) =>
            {
                button.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(55, 115, 245));
            };

            button.MouseLeave += (s, e) =>
            {
                button.Background = BlueBrush;
            };

            return button;
        }

        /// <summary>
        /// Asks the Windows shell to open target, for example a web address in the default browser
        /// or a file by its associated program.
        /// </summary>
        private void OpenExternal(string target)
        {
            try
            {
                // UseShellExecute must be true: .NET defaults it to false, and without the shell a
                // URL or document cannot be started as a process.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = target,
                    UseShellExecute = true
                });
            }
            catch
            {
                // Any exception from the start attempt is caught, and the user gets a warning
                // instead of the app crashing. Nothing is retried or logged.
                MessageBox.Show(
                    "Der Link konnte nicht geöffnet werden.",
                    "PC Guard",
                    MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Runs its work at most once. The flag is set before the parent lookups, so if either
        /// lookup fails, later calls return early and never retry. licensePage then stays null, and
        /// OpenLicensePage does nothing.
        /// </summary>
        private void InitializeLicensePage()
        {
            if (licensePageInitialized)
            {
                return;
            }

            licensePageInitialized = true;

            // The sidebar is found through ReportButton's parent and the content area through
            // DashboardPage's parent. If either is not the expected panel type, the licence page
            // is never created.
            var sidebarPanel = ReportButton.Parent as System.Windows.Controls.StackPanel;
            if (sidebarPanel == null)
            {
                return;
            }

            var contentRoot = DashboardPage.Parent as System.Windows.Controls.Grid;
            if (contentRoot == null)
            {
                return;
            }

            licenseButton = new System.Windows.Controls.Button
            {
                Content = "👤   Konto & Lizenz",
                Style = (Style)FindResource("MenuButtonStyle"),
                Margin = new Thickness(0, 4, 0, 0)
            };

            licenseButton.Click += LicenseButton_Click;

            // Inserting at ReportButton's index puts the new entry directly above it. If IndexOf
            // returns -1, the entry is appended at the end of the sidebar instead.
            var reportIndex = sidebarPanel.Children.IndexOf(ReportButton);
            if (reportIndex >= 0)
            {
                sidebarPanel.Children.Insert(reportIndex, licenseButton);
            }
            else
            {
                sidebarPanel.Children.Add(licenseButton);
            }

            licensePage = CreateLicensePage();
            // No row or column is set, so the page sits in the grid's first cell alongside the
            // other pages. Visibility alone decides which one shows.
            contentRoot.Children.Add(licensePage);

            // Keeps the page hidden until its menu button is clicked, however CreateLicensePage
            // left its visibility.
            licensePage.Visibility = Visibility.Collapsed;
        }

        private void LicenseButton_Click(object sender, RoutedEventArgs e)
        {
            OpenLicensePage();
        }

        /// <summary>
        /// Shows the licence page after HideAllPages, highlights its menu button, scrolls to the
        /// top and then refreshes the page content. It does nothing when the page was never
        /// created.
        /// </summary>
        private void OpenLicensePage()
        {
            if (licensePage == null)
            {
                return;
            }

            HideAllPages();
            // The access control opens this page while a legal page may still be shown; the legal
            // pages lie beneath it and would show through its transparent background.
            HideLegalPages();

            licensePage.Visibility = Visibility.Visible;

            ResetNavigationButtons();

            if (licenseButton != null)
            {
                licenseButton.Background = ActiveMenuBrush;
            }

            licensePage.ScrollToTop();
            // UpdateLicensePage runs on every opening, so the page shows current values rather
            // than those from when it was built.
            UpdateLicensePage();
        }
    }
}
