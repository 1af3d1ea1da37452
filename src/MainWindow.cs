/*
 * Builds the account and licence page in code as a scrollable stack of four cards: sign-in,
 * current plan, Pro purchase options and a feature list. It wires each button to a click handler
 * in the window class. The sign-in card also runs a remembered-address dropdown: a button toggles
 * a popup list, choosing an entry copies it into the e-mail box, and the list is filled from a
 * JSON file under the user's local application data folder. RememberEmailAddress keeps that file
 * as a most-recent-first list of at most ten addresses, with duplicates removed ignoring case,
 * then refreshes the list box and the e-mail box from it. The handlers and the loader return early
 * while the control fields that CreateLicensePage assigns are still null, so the page must be
 * built first for them to have any effect. File errors on load and save are swallowed so that
 * sign-in never depends on the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;

namespace PCGuard.App;

public partial class MainWindow
{
    /// <summary>
    /// Returns a new ScrollViewer on every call and reassigns all the window's control fields, so
    /// after a second call those fields point only at the newest page's controls.
    /// </summary>
    private ScrollViewer CreateLicensePage()
    {
        // Thickness values run left, top, right, bottom; the larger bottom value of 40 leaves room
        // below the last card when scrolled to the end.
        var stack = new StackPanel
        {
            Margin = new Thickness(28, 24, 28, 40)
        };

        stack.Children.Add(new TextBlock
        {
            Text = "Konto & Lizenz",
            FontSize = 28,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 4)
        });

        stack.Children.Add(new TextBlock
        {
            Text = "PC Guard – Konto, Tarif und Lizenzstatus.",
            FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(150, 165, 185)),
            Margin = new Thickness(0, 0, 0, 22)
        });

        {
            // Each braced block gives its card its own scope, so the names card, panel and option
            // can be reused for all four cards.
            var card = CreateLicenseCard();

            var panel = new StackPanel
            {
                Margin = new Thickness(20)
            };

            panel.Children.Add(CreateLicenseTitle("KONTOANMELDUNG"));

            panel.Children.Add(new TextBlock
            {
                Text = "Melden Sie sich mit Ihrem PC-Guard-Konto an.",
                Foreground = new SolidColorBrush(Color.FromRgb(165, 175, 195)),
                FontSize = 12,
                Margin = new Thickness(0, 0, 0, 14)
            });

            panel.Children.Add(new TextBlock
            {
                Text = "E-Mail-Adresse",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 5)
            });

            {
                // The star column takes all remaining width for the text box, and the fixed
                // 38-pixel column matches the dropdown button's Width of 38.
                var emailInputGrid = new Grid
                {
                    Height = 38,
                    Margin = new Thickness(0, 0, 0, 12)
                };

                emailInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                emailInputGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(38) });

                publisherEmailBox = new TextBox
                {
                    Height = 38,
                    Padding = new Thickness(10, 7, 42, 7),
                    FontSize = 13,
                    Background = new SolidColorBrush(Color.FromRgb(22, 31, 47)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(55, 72, 100)),
                    BorderThickness = new Thickness(1),
                    VerticalContentAlignment = VerticalAlignment.Center
                };

                // The e-mail and password boxes share LoginInput_KeyDown, so a key handled there
                // behaves the same in either field.
                publisherEmailBox.KeyDown += LoginInput_KeyDown;
                Grid.SetColumn(publisherEmailBox, 0);
                emailInputGrid.Children.Add(publisherEmailBox);

                rememberedEmailsButton = new Button
                {
                    Content = "▼",
                    Width = 38,
                    Height = 36,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Background = new SolidColorBrush(Color.FromRgb(22, 31, 47)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(55, 72, 100)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(0),
                    Cursor = Cursors.Hand
                };

                rememberedEmailsButton.Click += RememberedEmailsButton_Click;
                Grid.SetColumn(rememberedEmailsButton, 1);
                emailInputGrid.Children.Add(rememberedEmailsButton);

                // The list box is never added to the grid; it lives only inside the popup. Its
                // width of 420 is therefore independent of the grid's width, and it scrolls once
                // its content is taller than 220.
                rememberedEmailsListBox = new ListBox
                {
                    Width = 420,
                    MaxHeight = 220,
                    Background = new SolidColorBrush(Color.FromRgb(15, 24, 40)),
                    Foreground = Brushes.White,
                    BorderBrush = new SolidColorBrush(Color.FromRgb(55, 72, 100)),
                    BorderThickness = new Thickness(1),
                    Padding = new Thickness(4)
                };

                // After copying the address, RememberedEmailSelected clears the selection, so
                // picking the same address again still raises a SelectionChanged event.
                rememberedEmailsListBox.SelectionChanged += RememberedEmailSelected;

                // Anchored below the dropdown button. Because StaysOpen is false, a click outside
                // the popup closes it. The button takes no clicks while the list is open, so a
                // click on it only closes the list instead of reopening it in its handler.
                rememberedEmailsPopup = new Popup
                {
                    PlacementTarget = rememberedEmailsButton,
                    Placement = PlacementMode.Bottom,
                    StaysOpen = false,
                    AllowsTransparency = true,
                    Child = rememberedEmailsListBox
                };
                rememberedEmailsPopup.Opened += (s, e) => rememberedEmailsButton.IsHitTestVisible = false;
                rememberedEmailsPopup.Closed += (s, e) => rememberedEmailsButton.IsHitTestVisible = true;

                // With no column set, this border sits in column 0 over the text box. Because
                // IsHitTestVisible is false, clicks still reach the box beneath it.
                emailInputGrid.Children.Add(new Border
                {
                    Background = Brushes.Transparent,
                    IsHitTestVisible = false
                });

                // Runs only after both the list box and the e-mail box exist. The loader returns
                // at once when the list box is null and only fills the e-mail box when that box is
                // set.
                LoadRememberedEmailAddresses();

                panel.Children.Add(emailInputGrid);
            }

            panel.Children.Add(new TextBlock
            {
                Text = "Passwort",
                Foreground = Brushes.White,
                FontWeight = FontWeights.SemiBold,
                Margin = new Thickness(0, 0, 0, 5)
            });

            // Only the e-mail address is persisted; nothing in this code stores or restores the
            // password.
            publisherPasswordBox = new PasswordBox
            {
                Height = 38,
                Padding = new Thickness(10, 7, 10, 7),
                FontSize = 13,
                Background = new SolidColorBrush(Color.FromRgb(22, 31, 47)),
                Foreground = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(55, 72, 100)),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 14)
            };

            publisherPasswordBox.KeyDown += LoginInput_KeyDown;

            panel.Children.Add(publisherPasswordBox);

            loginButton = CreateLicenseActionButton("ANMELDEN");
            loginButton.Click += PublisherLoginButton_Click;
            panel.Children.Add(loginButton);

            forgotPasswordButton = new Button
            {
                Content = "Passwort vergessen?",
                Background = Brushes.Transparent,
                Foreground = BlueBrush,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand,
                Padding = new Thickness(4, 7, 4, 4),
                Margin = new Thickness(0, 0, 0, 2)
            };

            forgotPasswordButton.Click += ForgotPasswordButton_Click;
            panel.Children.Add(forgotPasswordButton);

            resendVerificationButton = new Button
            {
                Content = "Bestätigungs-E-Mail erneut senden",
                Background = Brushes.Transparent,
                Foreground = BlueBrush,
                BorderThickness = new Thickness(0),
                FontSize = 12,
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = Cursors.Hand,
                Padding = new Thickness(4, 4, 4, 4),
                Margin = new Thickness(0, 0, 0, 2)
            };

            resendVerificationButton.Click += ResendVerificationButton_Click;
            panel.Children.Add(resendVerificationButton);

            registerButton = CreateLicenseActionButton("REGISTRIEREN");
            registerButton.Margin = new Thickness(0, 8, 0, 0);
            registerButton.Click += RegisterButton_Click;
            panel.Children.Add(registerButton);

            // Logout and licence refresh start collapsed, so a freshly built page shows the
            // signed-out set of buttons; nothing in this method makes them visible.
            logoutButton = CreateLicenseActionButton("ABMELDEN");
            logoutButton.Visibility = Visibility.Collapsed;
            logoutButton.Margin = new Thickness(0, 8, 0, 0);
            logoutButton.Click += LogoutButton_Click;
            panel.Children.Add(logoutButton);

            refreshLicenseButton = CreateLicenseActionButton("LIZENZ AKTUALISIEREN");
            refreshLicenseButton.Visibility = Visibility.Collapsed;
            refreshLicenseButton.Margin = new Thickness(0, 8, 0, 0);
            refreshLicenseButton.Click += RefreshLicenseButton_Click;
            panel.Children.Add(refreshLicenseButton);

            // The orange "not signed in" text is the initial state; the field lets other methods
            // overwrite the message and its colour.
            loginStatusText = new TextBlock
            {
                Text = "Nicht angemeldet.",
                Foreground = OrangeBrush,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            };

            panel.Children.Add(loginStatusText);

            card.Child = panel;
            stack.Children.Add(card);
        }

        {
            var card = CreateLicenseCard();

            var panel = new StackPanel
            {
                Margin = new Thickness(20)
            };

            panel.Children.Add(CreateLicenseTitle("AKTUELLER TARIF"));

            // The plan card starts with free-plan defaults. Its text blocks are stored in fields
            // so that other methods can rewrite plan, status, validity and description.
            licensePlanText = new TextBlock
            {
                Text = "PC Guard Free",
                FontSize = 23,
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                Margin = new Thickness(0, 2, 0, 8)
            };

            panel.Children.Add(licensePlanText);

            licenseStatusText = new TextBlock
            {
                Text = "Status: Aktiv",
                FontSize = 13,
                Foreground = GreenBrush,
                Margin = new Thickness(0, 0, 0, 6)
            };

            panel.Children.Add(licenseStatusText);

            licenseExpiryText = new TextBlock
            {
                Text = "Gültigkeit: Kostenlos",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(165, 175, 195)),
                Margin = new Thickness(0, 0, 0, 8)
            };

            panel.Children.Add(licenseExpiryText);

            licenseDescriptionText = new TextBlock
            {
                Text = "Kostenloser Grundumfang von PC Guard.",
                FontSize = 12,
                Foreground = new SolidColorBrush(Color.FromRgb(165, 175, 195)),
                TextWrapping = TextWrapping.Wrap
            };

            panel.Children.Add(licenseDescriptionText);

            // Empty and collapsed at first, like the cancel button below, so a free plan shows no
            // cancellation controls.
            subscriptionCancelInfoText = new TextBlock
            {
                Text = "",
                FontSize = 12,
                Foreground = OrangeBrush,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0),
                Visibility = Visibility.Collapsed
            };

            panel.Children.Add(subscriptionCancelInfoText);

            cancelSubscriptionButton = CreateLicenseActionButton("ABONNEMENT KÜNDIGEN");
            cancelSubscriptionButton.Margin = new Thickness(0, 12, 0, 0);
            cancelSubscriptionButton.Visibility = Visibility.Collapsed;
            cancelSubscriptionButton.Click += CancelSubscriptionButton_Click;
            panel.Children.Add(cancelSubscriptionButton);

            card.Child = panel;
            stack.Children.Add(card);
        }

        {
            var card = CreateLicenseCard();

            var panel = new StackPanel
            {
                Margin = new Thickness(20)
            };

            panel.Children.Add(CreateLicenseTitle("PC GUARD PRO"));

            panel.Children.Add(new TextBlock
            {
                Text = "Erweiterte Diagnose-, Reparatur- und Analysefunktionen.",
                Foreground = new SolidColorBrush(Color.FromRgb(165, 175, 195)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 14)
            });

            {
                // The buy button is appended only when the option's Child is a Panel. Otherwise
                // the button is never placed on the page, even though its Click handler is
                // attached.
                var option = CreateLicenseOption(
                    "Pro Monthly",
                    "9,99 € / Monat",
                    "Erweiterte PC-Guard-Funktionen.");

                monthlyPurchaseButton = CreateLicenseActionButton("PRO MONTHLY KAUFEN");
                monthlyPurchaseButton.Margin = new Thickness(0, 12, 0, 0);
                monthlyPurchaseButton.Click += MonthlyPurchaseButton_Click;

                if (option.Child is Panel optionPanel)
                {
                    optionPanel.Children.Add(monthlyPurchaseButton);
                }

                panel.Children.Add(option);
            }

            {
                var option = CreateLicenseOption(
                    "Pro Yearly",
                    "69,99 € / Jahr",
                    "Jahreslizenz für PC Guard Pro.");

                yearlyPurchaseButton = CreateLicenseActionButton("PRO YEARLY KAUFEN");
                yearlyPurchaseButton.Margin = new Thickness(0, 12, 0, 0);
                yearlyPurchaseButton.Click += YearlyPurchaseButton_Click;

                if (option.Child is Panel optionPanel)
                {
                    optionPanel.Children.Add(yearlyPurchaseButton);
                }

                panel.Children.Add(option);
            }

            panel.Children.Add(new TextBlock
            {
                Text = "Die Zahlung wird sicher über Stripe Checkout durchgeführt. PC Guard verarbeitet keine Karten- oder Bankdaten.",
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(130, 145, 165)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 12, 0, 0)
            });

            card.Child = panel;
            stack.Children.Add(card);
        }

        {
            var card = CreateLicenseCard();

            var panel = new StackPanel
            {
                Margin = new Thickness(20)
            };

            panel.Children.Add(CreateLicenseTitle("PC GUARD FUNKTIONEN"));

            // The first argument is the marker text: "✓" marks features of the free scope and
            // "PRO" marks the Pro-only entries.
            AddFeature(panel, "✓", "Systeminformationen");
            AddFeature(panel, "✓", "Hardware- und Laufwerksanalyse");
            AddFeature(panel, "✓", "Windows Update");
            AddFeature(panel, "✓", "Sicherheitsprüfung");
            AddFeature(panel, "✓", "Netzwerkdiagnose");
            AddFeature(panel, "✓", "Windows-Ereignisanalyse");
            AddFeature(panel, "PRO", "Erweiterte Reparaturfunktionen");
            AddFeature(panel, "PRO", "Automatische Fehlerbehebung");
            AddFeature(panel, "PRO", "Techniker-Modus");
            AddFeature(panel, "PRO", "Professionelle Serviceberichte");
            AddFeature(panel, "PRO", "KI-Analyse");

            card.Child = panel;
            stack.Children.Add(card);
        }

        // Disabling horizontal scrolling makes the content measure against the viewer's width, so
        // text blocks with wrapping break lines instead of growing sideways.
        return new ScrollViewer
        {
            Content = stack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Background = Brushes.Transparent
        };
    }
    /// <summary>
    /// Toggles the popup open or closed; it does nothing until the page has created the popup and
    /// its list.
    /// </summary>
    private void RememberedEmailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (rememberedEmailsPopup == null || rememberedEmailsListBox == null)
        {
            return;
        }

        rememberedEmailsPopup.IsOpen = !rememberedEmailsPopup.IsOpen;
    }

    /// <summary>
    /// Setting SelectedItem to null below raises this handler again. That second call sees a null
    /// selection, fails the whitespace check and does nothing.
    /// </summary>
    private void RememberedEmailSelected(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (rememberedEmailsListBox == null || publisherEmailBox == null)
        {
            return;
        }

        var selected = rememberedEmailsListBox.SelectedItem as string;

        if (!string.IsNullOrWhiteSpace(selected))
        {
            publisherEmailBox.Text = selected;
            // Moves the caret to the end so that typing continues after the inserted address.
            publisherEmailBox.CaretIndex = publisherEmailBox.Text.Length;
            // Clearing the selection lets the same entry be chosen again later.
            rememberedEmailsListBox.SelectedItem = null;

            if (rememberedEmailsPopup != null)
            {
                rememberedEmailsPopup.IsOpen = false;
            }

            publisherEmailBox.Focus();
        }
    }

    /// <summary>
    /// Every read creates the folder if it is missing, including reads made only for File.Exists,
    /// so callers can write without checking first. The path is the PCGuard subfolder of local
    /// application data plus remembered-emails.json.
    /// </summary>
    private static string RememberedEmailFilePath
    {
        get
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PCGuard");

            Directory.CreateDirectory(folder);

            return System.IO.Path.Combine(folder, "remembered-emails.json");
        }
    }

    private void LoadRememberedEmailAddresses()
    {
        if (rememberedEmailsListBox == null)
        {
            return;
        }

        // Any failure, such as an unreadable file or malformed JSON, ends the load silently.
        // Entries already added before the failure stay in the list.
        try
        {
            if (!File.Exists(RememberedEmailFilePath))
            {
                return;
            }

            var json = File.ReadAllText(RememberedEmailFilePath, System.Text.Encoding.UTF8);
            // Expects a JSON array of strings. A file holding the literal null deserialises to
            // null and is handled just below.
            var emails = System.Text.Json.JsonSerializer.Deserialize<List<string>>(json);

            if (emails == null)
            {
                return;
            }

            foreach (var email in emails)
            {
                var cleanEmail = email?.Trim() ?? "";

                if (!string.IsNullOrWhiteSpace(cleanEmail) &&
                    !rememberedEmailsListBox.Items.Contains(cleanEmail))
                {
                    rememberedEmailsListBox.Items.Add(cleanEmail);
                }
            }

            // Prefills the first entry. Because saving inserts at index 0, this is the most
            // recently remembered address.
            if (rememberedEmailsListBox.Items.Count > 0 && publisherEmailBox != null)
            {
                publisherEmailBox.Text = rememberedEmailsListBox.Items[0]?.ToString() ?? "";
            }
        }
        catch
        {
            // Gespeicherte E-Mail-Adressen sind komfortabel, aber nicht sicherheitskritisch.
        }
    }

    /// <summary>
    /// email.Trim() runs before the try block, so a null argument throws instead of being
    /// swallowed; callers must pass a non-null string.
    /// </summary>
    private void RememberEmailAddress(string email)
    {
        var cleanEmail = email.Trim();

        if (string.IsNullOrWhiteSpace(cleanEmail))
        {
            return;
        }

        // The list box and e-mail box are refreshed only after the write succeeds, so a failed
        // read or write leaves the visible list unchanged.
        try
        {
            var emails = new List<string>();

            if (File.Exists(RememberedEmailFilePath))
            {
                var existingJson = File.ReadAllText(RememberedEmailFilePath, System.Text.Encoding.UTF8);
                // A missing file or a JSON null both start from an empty list. Malformed JSON
                // throws and skips the save entirely.
                emails = System.Text.Json.JsonSerializer.Deserialize<List<string>>(existingJson) ?? new List<string>();
            }

            emails.RemoveAll(existing =>
                string.Equals(existing, cleanEmail, StringComparison.OrdinalIgnoreCase));

            emails.Insert(0, cleanEmail);

            // Caps the list at ten. A newly saved address when ten are already stored pushes the
            // oldest entry, now at index 10, out of the file.
            if (emails.Count > 10)
            {
                emails = emails.GetRange(0, 10);
            }

            var json = System.Text.Json.JsonSerializer.Serialize(
                emails,
                new JsonSerializerOptions
                {
                    WriteIndented = true
                });

            // Rewrites the whole file with the new ordered list rather than appending to it.
            File.WriteAllText(RememberedEmailFilePath, json, System.Text.Encoding.UTF8);

            if (rememberedEmailsListBox != null)
            {
                // Rebuilds the list from the saved list, so its order matches the file: most
                // recent first.
                rememberedEmailsListBox.Items.Clear();

                foreach (var savedEmail in emails)
                {
                    rememberedEmailsListBox.Items.Add(savedEmail);
                }
            }

            if (publisherEmailBox != null)
            {
                // Shows the trimmed form, so surrounding spaces typed by the user disappear from
                // the box after saving.
                publisherEmailBox.Text = cleanEmail;
            }
        }
        catch
        {
            // Falls keine Datei geschrieben werden kann, soll der Login nicht daran scheitern.
        }
    }
}
