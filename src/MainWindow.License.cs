/*
 * Runs the license page of the main window: signing out, refreshing the account's plan, starting a
 * paid purchase in the browser and scheduling cancellation at the end of the paid period. Every
 * server call goes through the shared LicenseHttpClient with the session token as a Bearer header,
 * and JSON replies are read case-insensitively into response objects. Replies are folded by
 * ApplyLicenseInformation or ApplyMeInformation into the window's plan, status, role and
 * subscription fields. UpdateLicensePage then derives every label, button state and feature lock
 * from those fields through HasProAccess and HasPublisherAccess, so fields must be set before it
 * runs or the page shows stale values.
 */
using System;
using System.Diagnostics;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using Microsoft.Win32;

namespace PCGuard.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Signs in with the address and password from the sign-in card. Only a successful reply that
    /// carries a token changes the sign-in state; the navigation is unlocked at once instead of on
    /// the next access control tick.
    /// </summary>
    private async void PublisherLoginButton_Click(object sender, RoutedEventArgs e)
    {
        string email = publisherEmailBox.Text.Trim();
        string password = publisherPasswordBox.Password;

        if (email.Length == 0 || password.Length == 0)
        {
            SetLoginStatus("Bitte geben Sie E-Mail-Adresse und Passwort ein.", OrangeBrush);
            return;
        }

        await RunLoginCardRequestAsync(loginButton, "Anmeldung läuft...", "Die Anmeldung ist fehlgeschlagen:", async () =>
        {
            var response = await LoginAsync(email, password);

            if (response == null || !response.Success || string.IsNullOrWhiteSpace(response.Token))
            {
                SetLoginStatus(response?.Message ?? "Die Anmeldung ist fehlgeschlagen.", RedBrush);
                return;
            }

            licenseSessionToken = response.Token;
            ApplyLicenseInformation(response);
            RememberEmailAddress(email);
            publisherPasswordBox.Clear();
            SetLoginStatus("Angemeldet als " + email + ".", GreenBrush);

            UpdateLicensePage();
            UpdateProtectedNavigation();
        });
    }

    /// <summary>
    /// Enter in the e-mail or password box signs in as the button does; a disabled button means a
    /// request is already running.
    /// </summary>
    private void LoginInput_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        if (e.Key != System.Windows.Input.Key.Enter)
        {
            return;
        }

        e.Handled = true;

        if (loginButton.IsEnabled)
        {
            PublisherLoginButton_Click(sender, e);
        }
    }

    /// <summary>
    /// Creates the account; the server sends a confirmation mail, so registering signs nobody in.
    /// </summary>
    private async void RegisterButton_Click(object sender, RoutedEventArgs e)
    {
        string email = publisherEmailBox.Text.Trim();
        string password = publisherPasswordBox.Password;

        if (email.Length == 0 || password.Length == 0)
        {
            SetLoginStatus("Bitte geben Sie für die Registrierung E-Mail-Adresse und Passwort ein.", OrangeBrush);
            return;
        }

        await RunLoginCardRequestAsync(registerButton, "Registrierung wird gesendet...", "Die Registrierung ist fehlgeschlagen:", async () =>
        {
            var response = await PostLicenseApiAsync(
                "register.php",
                new { email, password },
                new RegisterApiResponse { Message = "Die Registrierung konnte nicht abgeschlossen werden." });

            if (response == null || !response.Success)
            {
                SetLoginStatus(response?.Message ?? "Die Registrierung ist fehlgeschlagen.", RedBrush);
                return;
            }

            RememberEmailAddress(email);
            SetLoginStatus(
                string.IsNullOrWhiteSpace(response.Message)
                    ? "Registrierung erfolgreich. Bitte bestätigen Sie Ihre E-Mail-Adresse über den Link in der E-Mail."
                    : response.Message,
                GreenBrush);
        });
    }

    /// <summary>
    /// Asks the server to mail a link for a new password to the given address.
    /// </summary>
    private async void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        string email = publisherEmailBox.Text.Trim();

        if (email.Length == 0)
        {
            SetLoginStatus("Bitte geben Sie Ihre E-Mail-Adresse ein.", OrangeBrush);
            return;
        }

        await RunLoginCardRequestAsync(forgotPasswordButton, "Anfrage wird gesendet...", "Die Anfrage ist fehlgeschlagen:", async () =>
        {
            var response = await PostLicenseApiAsync(
                "forgot_password.php",
                new { email },
                new ForgotPasswordApiResponse { Message = "Die Anfrage konnte nicht verarbeitet werden." });

            SetLoginStatus(
                response?.Message ?? "Keine Antwort vom Lizenzserver erhalten.",
                response?.Success == true ? GreenBrush : RedBrush);
        });
    }

    /// <summary>
    /// Asks the server to send the confirmation mail of a registration again.
    /// </summary>
    private async void ResendVerificationButton_Click(object sender, RoutedEventArgs e)
    {
        string email = publisherEmailBox.Text.Trim();

        if (email.Length == 0)
        {
            SetLoginStatus("Bitte geben Sie Ihre E-Mail-Adresse ein.", OrangeBrush);
            return;
        }

        await RunLoginCardRequestAsync(resendVerificationButton, "Bestätigungs-E-Mail wird angefordert...", "Die Anfrage ist fehlgeschlagen:", async () =>
        {
            var response = await PostLicenseApiAsync(
                "resend_verification.php",
                new { email },
                new ResendVerificationApiResponse { Message = "Die Bestätigungs-E-Mail konnte nicht gesendet werden." });

            SetLoginStatus(
                response?.Message ?? "Keine Antwort vom Lizenzserver erhalten.",
                response?.Success == true ? GreenBrush : RedBrush);
        });
    }

    /// <summary>
    /// Runs one request of the sign-in card: its button stays disabled until the request ends,
    /// and a failed connection is worded as the purchase words it.
    /// </summary>
    private async Task RunLoginCardRequestAsync(Button button, string workingText, string failureText, Func<Task> request)
    {
        button.IsEnabled = false;
        SetLoginStatus(workingText, BlueBrush);

        try
        {
            await request();
        }
        catch (HttpRequestException)
        {
            SetLoginStatus("Der Lizenzserver konnte nicht erreicht werden.", RedBrush);
        }
        catch (TaskCanceledException)
        {
            SetLoginStatus("Die Anfrage an den Lizenzserver hat zu lange gedauert.", RedBrush);
        }
        catch (Exception ex)
        {
            SetLoginStatus(failureText + " " + ex.Message, RedBrush);
        }
        finally
        {
            button.IsEnabled = true;
        }
    }

    private void SetLoginStatus(string text, Brush brush)
    {
        if (loginStatusText != null)
        {
            loginStatusText.Text = text;
            loginStatusText.Foreground = brush;
        }
    }

    /// <summary>
    /// Tells the server to end the session, then always resets the local sign-in and license state,
    /// even when the server call fails.
    /// </summary>
    private async void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            // The empty catch swallows network and server errors, so an unreachable server cannot
            // stop the user from signing out locally.
            try
            {
                if (!string.IsNullOrWhiteSpace(licenseSessionToken))
                {
                    await LogoutAsync(licenseSessionToken);
                }
            }
            catch
            {
            }
            finally
            {
                // Clearing the token is what UpdateLicensePage reads as signed out: it hides the
                // sign-out and refresh buttons, shows the sign-in button and disables both
                // purchase buttons.
                licenseSessionToken = null;
                loggedInEmail = null;
                loggedInRole = null;
                publisherLoggedIn = false;

                // Resetting to Free, Active and Customer makes HasProAccess and HasPublisherAccess
                // return false, so the repair buttons lock again. An Active status alone grants
                // nothing, because the plan and role are checked too.
                currentLicensePlan = "Free";
                currentLicenseStatus = "Active";
                currentLicenseRole = "Customer";
                // Dropping the cancellation flag and period end keeps a previous account's cancel
                // notice from appearing for the next user.
                subscriptionCancelAtPeriodEnd = false;
                    subscriptionCurrentPeriodEnd = null;

                if (publisherEmailBox != null)
                {
                    // The email box is prefilled with the first remembered address, or emptied
                    // when none is remembered, so the next sign-in needs only a password.
                    if (rememberedEmailsListBox != null &&
                        rememberedEmailsListBox.Items.Count > 0)
                    {
                        publisherEmailBox.Text =
                            rememberedEmailsListBox.Items[0]?.ToString() ?? "";
                    }
                    else
                    {
                        publisherEmailBox.Text = "";
                    }
                }

                publisherPasswordBox?.Clear();

                if (loginStatusText != null)
                {
                    loginStatusText.Text = "Abgemeldet.";
                    loginStatusText.Foreground = OrangeBrush;
                }

                // Runs last, after every field is reset, so the page and feature locks reflect the
                // signed-out state.
                UpdateLicensePage();
            }
        }
    /// <summary>
    /// Guards run in order: signed in, holds a paid subscription that is not the publisher plan,
    /// not already scheduled, and the user confirms. Only then is the server asked to cancel.
    /// </summary>
    private async void CancelSubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(licenseSessionToken))
            {
                MessageBox.Show(
                    "Bitte melden Sie sich zuerst an.",
                    "PC Guard – Kündigung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            // The publisher plan also passes HasProAccess, so it is excluded here because it has
            // no subscription to cancel.
            if (!HasProAccess() || HasPublisherAccess())
            {
                MessageBox.Show(
                    "Für dieses Konto ist kein kündbares PC Guard Pro Abonnement vorhanden.",
                    "PC Guard – Kündigung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (subscriptionCancelAtPeriodEnd)
            {
                MessageBox.Show(
                    "Die Kündigung wurde bereits vorgemerkt.",
                    "PC Guard – Kündigung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            var result = MessageBox.Show(
                "Möchten Sie Ihr PC Guard Pro Abonnement wirklich kündigen?\r\n\r\n" +
                "Das Abonnement wird nicht sofort beendet.\r\n" +
                "PC Guard Pro bleibt bis zum Ende des bereits bezahlten Abrechnungszeitraums aktiv.\r\n\r\n" +
                "Danach wird es nicht automatisch verlängert.",
                "PC Guard – Abonnement kündigen",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            // Disabling the button blocks a second request while this one is pending. The finally
            // block's UpdateLicensePage sets IsEnabled again, and after a successful cancellation
            // it stays disabled because the flag is now true.
            if (cancelSubscriptionButton != null)
                cancelSubscriptionButton.IsEnabled = false;

            try
            {
                if (loginStatusText != null)
                {
                    loginStatusText.Text = "Abonnement wird gekündigt...";
                    loginStatusText.Foreground = BlueBrush;
                }

                var response = await CancelSubscriptionAsync(
                    licenseSessionToken);

                // The shown text prefers the server's Error, then its Message, then a fixed
                // fallback.
                if (response == null || !response.Success)
                {
                    MessageBox.Show(
                        response?.Error ??
                        response?.Message ??
                        "Das Abonnement konnte nicht gekündigt werden.",
                        "PC Guard – Kündigung",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    // Returning inside try still runs the finally block, so the button state is
                    // restored after a failed request.
                    return;
                }

                // The flag and period end come from the server reply rather than being assumed, so
                // the page shows what the server actually recorded.
                subscriptionCancelAtPeriodEnd =
                    response.CancelAtPeriodEnd;

                subscriptionCurrentPeriodEnd =
                    response.CurrentPeriodEnd;

                UpdateLicensePage();

                // If no period end was returned, FormatSubscriptionDate supplies a phrase that
                // still completes the sentence "bis zum …".
                MessageBox.Show(
                    "Die Kündigung wurde erfolgreich vorgemerkt.\r\n\r\n" +
                    "PC Guard Pro bleibt bis zum " +
                    FormatSubscriptionDate(subscriptionCurrentPeriodEnd) +
                    " aktiv.",
                    "PC Guard – Kündigung erfolgreich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Die Kündigung konnte nicht durchgeführt werden.\r\n\r\n" +
                    ex.Message,
                    "PC Guard – Kündigung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // Runs on every path, including exceptions, so the cancel button never stays
                // disabled by the step above unless the cancellation was recorded.
                UpdateLicensePage();
            }
        }


    /// <summary>
    /// Posts an empty request authorized by the session token. The body is read and parsed before
    /// the status check, so an error reply's JSON reaches the caller. A body that is not JSON makes
    /// the deserializer throw, and the caller's generic catch handles that.
    /// </summary>
    private async Task<CancelSubscriptionApiResponse?> CancelSubscriptionAsync(
            string token)
        {
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://license-server.example/pcguard/api/cancel_subscription.php");

            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue(
                    "Bearer",
                    token);

            using var response = await LicenseHttpClient.SendAsync(request);

            string json = await response.Content.ReadAsStringAsync();

            var result =
                JsonSerializer.Deserialize<CancelSubscriptionApiResponse>(
                    json,
                    new JsonSerializerOptions
                    {
                        PropertyNameCaseInsensitive = true
                    });

            // On a non-success status, the parsed reply is returned when there is one. Otherwise a
            // fallback with Success false is returned, so the caller always sees a failure instead
            // of null.
            if (!response.IsSuccessStatusCode)
            {
                return result ?? new CancelSubscriptionApiResponse
                {
                    Success = false,
                    Error = "Der Server konnte die Kündigung nicht verarbeiten."
                };
            }

            return result;
        }

        /// <summary>
        /// Formats a period-end value for display. Blank input yields a phrase that fits after "bis
        /// zum". Input DateTime.TryParse accepts (using the current culture) becomes day.month.year
        /// hour:minute. Anything else is returned unchanged, so an odd server value is still shown.
        /// </summary>
        private static string FormatSubscriptionDate(string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "dem Ende des Abrechnungszeitraums";
            }

            if (DateTime.TryParse(value, out var date))
            {
                return date.ToString("dd.MM.yyyy HH:mm");
            }

            return value;
        }

        /// <summary>
        /// Turns a period end into a remaining-time sentence measured against local DateTime.Now.
        /// Days are rounded up, so any part of a day counts as a full day.
        /// </summary>
        private static string GetRemainingSubscriptionText(
            string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "Die verbleibende Laufzeit konnte nicht ermittelt werden.";
            }

            if (!DateTime.TryParse(value, out var endDate))
            {
                return "Die verbleibende Laufzeit konnte nicht ermittelt werden.";
            }

            var remaining =
                endDate - DateTime.Now;

            // A period end at or before now reports the subscription as expired, so zero or
            // negative counts never appear.
            if (remaining.TotalSeconds <= 0)
            {
                return "Das Abonnement ist bereits abgelaufen.";
            }

            // Example: 36 hours left gives TotalDays 1.5, which rounds up to 2, giving "Noch 2
            // Tage verfügbar". 2 hours left gives about 0.08, which rounds up to 1, giving the
            // singular text.
            int days =
                (int)Math.Ceiling(remaining.TotalDays);

            if (days == 1)
            {
                return "Noch 1 Tag verfügbar.";
            }

            return "Noch " + days + " Tage verfügbar.";
        }

        /// <summary>
        /// Re-reads the account from the server and applies it. Without a token it returns
        /// silently, since the button is hidden in that state.
        /// </summary>
        private async void RefreshLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrWhiteSpace(licenseSessionToken))
            {
                return;
            }

            if (refreshLicenseButton != null)
            {
                refreshLicenseButton.IsEnabled = false;
            }

            if (loginStatusText != null)
            {
                loginStatusText.Text = "Lizenzstatus wird aktualisiert...";
                loginStatusText.Foreground = BlueBrush;
            }

            try
            {
                var meResponse = await GetMeAsync(licenseSessionToken);

                // A missing reply, Success false or an absent user all count as failure, and the
                // local license fields are left untouched.
                if (meResponse == null || !meResponse.Success || meResponse.User == null)
                {
                    if (loginStatusText != null)
                    {
                        loginStatusText.Text = "Der Lizenzstatus konnte nicht aktualisiert werden.";
                        loginStatusText.Foreground = RedBrush;
                    }

                    return;
                }

                // Fields are applied before UpdateLicensePage so the page and feature locks
                // reflect the new plan.
                ApplyMeInformation(meResponse);

                if (loginStatusText != null)
                {
                    loginStatusText.Text = "Lizenzstatus erfolgreich aktualisiert.";
                    loginStatusText.Foreground = GreenBrush;
                }

                UpdateLicensePage();
            }
            catch (Exception ex)
            {
                if (loginStatusText != null)
                {
                    loginStatusText.Text = "Aktualisierung fehlgeschlagen: " + ex.Message;
                    loginStatusText.Foreground = RedBrush;
                }
            }
            finally
            {
                // Re-enabled on every path, including exceptions, so a failed refresh can be
                // retried.
                if (refreshLicenseButton != null)
                {
                    refreshLicenseButton.IsEnabled = true;
                }
            }
        }

        /// <summary>
        /// The plan strings passed here must match the names ParseLicensePlan and UpdateLicensePage
        /// recognize.
        /// </summary>
        private async void MonthlyPurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            await StartProPurchaseAsync("ProMonthly", sender as Button);
        }

        private async void YearlyPurchaseButton_Click(object sender, RoutedEventArgs e)
        {
            await StartProPurchaseAsync("ProYearly", sender as Button);
        }

        /// <summary>
        /// Asks the server for a hosted checkout link for the given plan and opens it in the
        /// browser. Signed-out users are sent to the license page. Publisher and existing paid
        /// accounts are turned away before any request is made.
        /// </summary>
        private async Task StartProPurchaseAsync(string plan, Button? purchaseButton)
        {
            if (string.IsNullOrWhiteSpace(licenseSessionToken))
            {
                MessageBox.Show(
                    "Bitte melden Sie sich zuerst mit Ihrem PC-Guard-Konto an.",
                    "PC Guard – Anmeldung erforderlich",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                OpenLicensePage();
                return;
            }

            // Checked before HasProAccess because the publisher plan also passes that test. This
            // order gives the publisher its own message.
            if (HasPublisherAccess())
            {
                MessageBox.Show(
                    "Das Publisher-Konto von Nordlicht Software ist dauerhaft kostenlos freigeschaltet.",
                    "PC Guard – Publisher",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (HasProAccess())
            {
                MessageBox.Show(
                    "Für dieses Konto ist bereits PC Guard Pro aktiv.",
                    "PC Guard Pro",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            if (purchaseButton != null)
            {
                purchaseButton.IsEnabled = false;
            }

            if (loginStatusText != null)
            {
                loginStatusText.Text = "Stripe Checkout wird vorbereitet...";
                loginStatusText.Foreground = BlueBrush;
            }

            try
            {
                var checkoutResponse = await CreateCheckoutAsync(
                    licenseSessionToken,
                    plan);

                // A reply counts as usable only if it reports success and carries a non-blank
                // checkout URL. Otherwise the server's Error, then its Message, then a fixed text
                // is shown.
                if (checkoutResponse == null || !checkoutResponse.Success || string.IsNullOrWhiteSpace(checkoutResponse.CheckoutUrl))
                {
                    string stripeError =
                        checkoutResponse?.Error
                        ?? checkoutResponse?.Message
                        ?? "Keine Fehlerbeschreibung vom Server erhalten.";

                    MessageBox.Show(
                        "STRIPE-DIAGNOSE" + Environment.NewLine + Environment.NewLine + stripeError + Environment.NewLine + Environment.NewLine +
                        "Wenn hier weiterhin nur die alte Standardmeldung erscheint, wird nicht diese Programmversion ausgeführt.",
                        "PC Guard – Stripe-Diagnose",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);

                    if (loginStatusText != null)
                    {
                        loginStatusText.Text = "Der Kaufvorgang konnte nicht gestartet werden.";
                        loginStatusText.Foreground = RedBrush;
                    }

                    return;
                }

                // UseShellExecute lets Windows open the URL with the default browser. Without it,
                // Process.Start would try to run the URL as an executable file.
                Process.Start(new ProcessStartInfo
                {
                    FileName = checkoutResponse.CheckoutUrl,
                    UseShellExecute = true
                });

                if (loginStatusText != null)
                {
                    loginStatusText.Text = "Stripe Checkout wurde im Browser geöffnet.";
                    loginStatusText.Foreground = GreenBrush;
                }

                // Nothing here watches the payment. The license only changes after the user
                // presses refresh, which calls GetMeAsync.
                MessageBox.Show(
                    "Der sichere Stripe-Checkout wurde im Browser geöffnet.\r\n\r\n" +
                    "Schließen Sie die Zahlung dort ab. Nach erfolgreicher Zahlung können Sie hier „LIZENZ AKTUALISIEREN“ verwenden.",
                    "PC Guard – Stripe Checkout",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (HttpRequestException)
            {
                MessageBox.Show(
                    "Der Lizenzserver konnte nicht erreicht werden.",
                    "PC Guard – Kauf",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (TaskCanceledException)
            {
                MessageBox.Show(
                    "Die Anfrage an den Lizenzserver hat zu lange gedauert.",
                    "PC Guard – Kauf",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Der Kaufvorgang konnte nicht gestartet werden.\r\n\r\n" + ex.Message,
                    "PC Guard – Kauf",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
                // The button is re-enabled only while the account still lacks paid access.
                if (purchaseButton != null)
                {
                    purchaseButton.IsEnabled = !HasProAccess();
                }
            }
        }

        /// <summary>
        /// Sends a JSON body such as {"plan":"ProMonthly"} with the session token and returns the
        /// parsed reply. The anonymous type's lowercase property name is serialized as written.
        /// </summary>
        private async Task<CheckoutApiResponse?> CreateCheckoutAsync(string token, string plan)
        {
            var requestBody = new
            {
                plan = plan
            };

            string json = JsonSerializer.Serialize(requestBody);

            using var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");

            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "https://license-server.example/pcguard/api/create_checkout.php");

            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            request.Content = content;

            using var response = await LicenseHttpClient.SendAsync(request);

            string responseJson = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<CheckoutApiResponse>(
                responseJson,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            // The fallback fills Message, not Error. StartProPurchaseAsync reads Error first and
            // then Message, so the fallback text is still shown.
            if (!response.IsSuccessStatusCode)
            {
                return result ?? new CheckoutApiResponse
                {
                    Success = false,
                    Message = "Der Checkout konnte nicht erstellt werden."
                };
            }

            return result;
        }

        /// <summary>
        /// Posts the credentials as JSON without an Authorization header. On a non-success status
        /// it returns the server's parsed reply, or a fallback reporting wrong credentials if there
        /// is none.
        /// </summary>
        private async Task<LoginApiResponse?> LoginAsync(string email, string password)
        {
            var body = new
            {
                email = email,
                password = password
            };

            string json = JsonSerializer.Serialize(body);

            using var content = new StringContent(
                json,
                Encoding.UTF8,
                "application/json");

            using var response = await LicenseHttpClient.PostAsync(
                "https://license-server.example/pcguard/api/login.php",
                content);

            string responseJson = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<LoginApiResponse>(
                responseJson,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            if (!response.IsSuccessStatusCode)
            {
                return result ?? new LoginApiResponse
                {
                    Success = false,
                    Message = "E-Mail-Adresse oder Passwort ist nicht korrekt."
                };
            }

            return result;
        }

        /// <summary>
        /// Posts body as JSON to LicenseApiBaseUrl + endpoint without an Authorization header and
        /// reads the reply as LoginAsync does. On a non-success status it returns the server's
        /// parsed reply, or the given fallback if there is none.
        /// </summary>
        private async Task<T?> PostLicenseApiAsync<T>(string endpoint, object body, T fallback) where T : class
        {
            using var content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json");

            using var response = await LicenseHttpClient.PostAsync(LicenseApiBaseUrl + endpoint, content);

            string responseJson = await response.Content.ReadAsStringAsync();

            var result = JsonSerializer.Deserialize<T>(
                responseJson,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });

            return response.IsSuccessStatusCode ? result : result ?? fallback;
        }

        /// <summary>
        /// Returns null for a blank token without contacting the server. Otherwise it returns
        /// whatever the body deserializes to, whatever the status, so callers judge the reply by
        /// Success and User.
        /// </summary>
        private async Task<MeApiResponse?> GetMeAsync(string token)
        {
            if (string.IsNullOrWhiteSpace(token))
            {
                return null;
            }

            using var request = new HttpRequestMessage(
                HttpMethod.Get,
                "https://license-server.example/pcguard/api/me.php");

            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            using var response = await LicenseHttpClient.SendAsync(request);

            string json = await response.Content.ReadAsStringAsync();

            return JsonSerializer.Deserialize<MeApiResponse>(
                json,
                new JsonSerializerOptions
                {
                    PropertyNameCaseInsensitive = true
                });
        }
        /// <summary>
        /// Sends the sign-out request and ignores the reply. Only transport exceptions reach
        /// LogoutButton_Click, which swallows them.
        /// </summary>
        private async Task LogoutAsync(string token)
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, "https://license-server.example/pcguard/api/logout.php");
            request.Headers.Authorization =
                new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            await LicenseHttpClient.SendAsync(request);
        }

        /// <summary>
        /// Copies a sign-in reply into the shared fields. A missing user or license part leaves the
        /// matching fields as they were, but the role is always recomputed.
        /// </summary>
        private void ApplyLicenseInformation(LoginApiResponse response)
        {
            if (response.User != null)
            {
                loggedInEmail = response.User.Email;
                loggedInRole = response.User.Role;
            }

            if (response.License != null)
            {
                currentLicensePlan = ParseLicensePlan(response.License.Plan);
                currentLicenseStatus = ParseLicenseStatus(response.License.Status);
            }

            // The role is reduced to exactly "Publisher" or "Customer", matched
            // case-insensitively, so a missing user yields Customer.
            currentLicenseRole =
                string.Equals(response.User?.Role, "Publisher", StringComparison.OrdinalIgnoreCase)
                    ? "Publisher"
                    : "Customer";

            // publisherLoggedIn is kept in step with the role so both always agree.
            publisherLoggedIn = currentLicenseRole == "Publisher";
        }

        /// <summary>
        /// Like ApplyLicenseInformation, but it also takes the subscription part, and a reply
        /// without a user changes nothing at all.
        /// </summary>
        private void ApplyMeInformation(MeApiResponse response)
        {
            if (response.User == null)
            {
                return;
            }

            loggedInEmail = response.User.Email;
            loggedInRole = response.User.Role;
            if (response.License != null)
            {
                currentLicensePlan = ParseLicensePlan(response.License.Plan);
                currentLicenseStatus = ParseLicenseStatus(response.License.Status);
            }

            if (response.Subscription != null)
            {
                // The cancellation flag is taken from the server on every refresh, so a
                // cancellation reversed on the server is cleared here too.
                subscriptionCancelAtPeriodEnd = response.Subscription.CancelAtPeriodEnd;

                // A blank period end keeps the previous value, so a reply that omits it does not
                // erase a known end.
                if (!string.IsNullOrWhiteSpace(response.Subscription.CurrentPeriodEnd))
                {
                    subscriptionCurrentPeriodEnd = response.Subscription.CurrentPeriodEnd;
                }
            }

            currentLicenseRole =
                string.Equals(response.User.Role, "Publisher", StringComparison.OrdinalIgnoreCase)
                    ? "Publisher"
                    : "Customer";

            publisherLoggedIn = currentLicenseRole == "Publisher";
        }

        /// <summary>
        /// Rebuilds the license page from the shared fields. It is called after every state change
        /// and after each request.
        /// </summary>
        private void UpdateLicensePage()
        {
            // Runs before the null check below, so the repair buttons are locked or unlocked even
            // when the license text controls do not exist.
            UpdateLicenseFeatureAccess();

            if (licensePlanText == null ||
                licenseStatusText == null ||
                licenseDescriptionText == null ||
                licenseExpiryText == null)
            {
                return;
            }

            // Any plan not matched, including Free, shows as the free edition.
            string planText = currentLicensePlan switch
            {
                "Publisher" => "PC Guard Publisher",
                "ProMonthly" => "PC Guard Pro Monthly",
                "ProYearly" => "PC Guard Pro Yearly",
                _ => "PC Guard Free"
            };

            licensePlanText.Text = planText;

            // A pending cancellation overrides the Active status text, but only for the monthly
            // and yearly plans.
            if (
                subscriptionCancelAtPeriodEnd &&
                (currentLicensePlan == "ProMonthly" ||
                 currentLicensePlan == "ProYearly"))
            {
                licenseStatusText.Text = "Status: Gekündigt";
                licenseStatusText.Foreground = OrangeBrush;
            }
            else
            {
                licenseStatusText.Text = currentLicenseStatus switch
                {
                    "Active" => "Status: Aktiv",
                    "Expired" => "Status: Abgelaufen",
                    "Cancelled" => "Status: Gekündigt",
                    _ => "Status: Unbekannt"
                };

                // Only Active shows green. Expired, Cancelled and unknown values all show orange.
                licenseStatusText.Foreground =
                    currentLicenseStatus == "Active" ? GreenBrush : OrangeBrush;
            }

            if (currentLicensePlan == "Publisher")
            {
                licenseDescriptionText.Text =
                    "Publisher-Lizenz von Nordlicht Software. Alle PC-Guard-Funktionen sind freigeschaltet.";
                licenseExpiryText.Text = "Gültigkeit: Unbegrenzt";
            }
            else if (currentLicensePlan == "ProMonthly")
            {
                licenseDescriptionText.Text =
                    "PC Guard Pro mit erweiterten Diagnose-, Reparatur- und Analysefunktionen.";
                // Once cancellation is scheduled and a period end is known, the fixed validity
                // text is replaced by the formatted end.
                licenseExpiryText.Text =
                    subscriptionCancelAtPeriodEnd &&
                    !string.IsNullOrWhiteSpace(subscriptionCurrentPeriodEnd)
                        ? "Aktiv bis: " +
                        FormatSubscriptionDate(subscriptionCurrentPeriodEnd)
                        : "Gültigkeit: Monatliches Abonnement";
            }
            else if (currentLicensePlan == "ProYearly")
            {
                licenseDescriptionText.Text =
                    "PC Guard Pro mit erweiterten Diagnose-, Reparatur- und Analysefunktionen.";
                licenseExpiryText.Text =
                    subscriptionCancelAtPeriodEnd &&
                    !string.IsNullOrWhiteSpace(subscriptionCurrentPeriodEnd)
                        ? "Aktiv bis: " +
                        FormatSubscriptionDate(subscriptionCurrentPeriodEnd)
                        : "Gültigkeit: Jährliches Abonnement";
            }
            else
            {
                licenseDescriptionText.Text =
                    "Kostenloser Grundumfang von PC Guard.";
                licenseExpiryText.Text = "Gültigkeit: Kostenlos";
            }

            // Being signed in is judged by the token alone, not by the stored email or role.
            bool loggedIn = !string.IsNullOrWhiteSpace(licenseSessionToken);

            // The cancel button is offered only to signed-in accounts that hold paid access and
            // are not publishers. This is the same test the click handler applies.
            bool canCancelSubscription =
                loggedIn &&
                !HasPublisherAccess() &&
                HasProAccess();

            if (cancelSubscriptionButton != null)
            {
                cancelSubscriptionButton.Visibility =
                    canCancelSubscription
                        ? Visibility.Visible
                        : Visibility.Collapsed;

                // When visible, the button stays disabled once cancellation is scheduled, and its
                // caption switches to show that.
                cancelSubscriptionButton.IsEnabled =
                    canCancelSubscription &&
                    !subscriptionCancelAtPeriodEnd;

                if (subscriptionCancelAtPeriodEnd)
                {
                    cancelSubscriptionButton.Content =
                        "ABONNEMENT GEKÜNDIGT";
                }
                else
                {
                    cancelSubscriptionButton.Content =
                        "ABONNEMENT KÜNDIGEN";
                }
            }

            if (subscriptionCancelInfoText != null)
            {
                // The notice combines the formatted period end and the remaining days. Both fall
                // back to fixed texts when the end is blank or cannot be parsed.
                if (canCancelSubscription &&
                    subscriptionCancelAtPeriodEnd)
                {
                    string remainingText =
                        GetRemainingSubscriptionText(
                            subscriptionCurrentPeriodEnd);

                    string formattedDate =
                        FormatSubscriptionDate(
                            subscriptionCurrentPeriodEnd);

                    subscriptionCancelInfoText.Text =
                        "⚠ Abonnement gekündigt.\r\n" +
                        "PC Guard Pro bleibt bis " +
                        formattedDate +
                        " aktiv.\r\n" +
                        remainingText +
                        "\r\n" +
                        "Danach endet die automatische Verlängerung.";

                    subscriptionCancelInfoText.Visibility =
                        Visibility.Visible;
                }
                else
                {
                    subscriptionCancelInfoText.Text = "";

                    subscriptionCancelInfoText.Visibility =
                        Visibility.Collapsed;
                }
            }

            if (loginButton != null)
            {
                loginButton.Visibility = loggedIn ? Visibility.Collapsed : Visibility.Visible;
            }

            if (logoutButton != null)
            {
                logoutButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            }

            if (refreshLicenseButton != null)
            {
                refreshLicenseButton.Visibility = loggedIn ? Visibility.Visible : Visibility.Collapsed;
            }

            // Purchase buttons are enabled only for signed-in accounts without paid or publisher
            // access. StartProPurchaseAsync repeats these checks.
            bool canPurchase = loggedIn && !HasProAccess() && !HasPublisherAccess();

            if (monthlyPurchaseButton != null)
            {
                monthlyPurchaseButton.IsEnabled = canPurchase;
            }

            if (yearlyPurchaseButton != null)
            {
                yearlyPurchaseButton.IsEnabled = canPurchase;
            }
        }

        /// <summary>
        /// Maps a server plan name to its canonical spelling, matching case-insensitively, so
        /// "promonthly" becomes "ProMonthly". Null or unknown names become Free.
        /// </summary>
        private string ParseLicensePlan(string? value)
        {
            if (string.Equals(value, "Publisher", StringComparison.OrdinalIgnoreCase))
            {
                return "Publisher";
            }

            if (string.Equals(value, "ProMonthly", StringComparison.OrdinalIgnoreCase))
            {
                return "ProMonthly";
            }

            if (string.Equals(value, "ProYearly", StringComparison.OrdinalIgnoreCase))
            {
                return "ProYearly";
            }

            return "Free";
        }

        /// <summary>
        /// Only Expired and Cancelled are recognized. Every other value, including null, is stored
        /// as Active.
        /// </summary>
        private string ParseLicenseStatus(string? value)
        {
            if (string.Equals(value, "Expired", StringComparison.OrdinalIgnoreCase))
            {
                return "Expired";
            }

            if (string.Equals(value, "Cancelled", StringComparison.OrdinalIgnoreCase))
            {
                return "Cancelled";
            }

            return "Active";
        }

        /// <summary>
        /// A non-Active status denies access first. Otherwise either paid plan, the publisher plan
        /// or the publisher role grants it. For example, role Publisher with plan Free and status
        /// Active returns true.
        /// </summary>
        private bool HasProAccess()
        {
            if (currentLicenseStatus != "Active")
            {
                return false;
            }

            return currentLicensePlan == "ProMonthly" ||
                   currentLicensePlan == "ProYearly" ||
                   currentLicensePlan == "Publisher" ||
                   currentLicenseRole == "Publisher";
        }

        /// <summary>
        /// True only for an Active status together with either the publisher plan or the publisher
        /// role.
        /// </summary>
        private bool HasPublisherAccess()
        {
            return currentLicenseStatus == "Active" &&
                   (currentLicensePlan == "Publisher" || currentLicenseRole == "Publisher");
        }

        /// <summary>
        /// Guard for paid features: returns true when access is held, otherwise shows the upgrade
        /// prompt and returns false so the caller can stop.
        /// </summary>
        private bool RequireProAccess(string featureName)
        {
            if (HasProAccess())
            {
                return true;
            }

            ShowLicenseRequiredMessage(featureName);
            return false;
        }

        /// <summary>
        /// Same pattern for publisher-only features, but it only shows a notice and offers no way
        /// to the license page.
        /// </summary>
        private bool RequirePublisherAccess(string featureName)
        {
            if (HasPublisherAccess())
            {
                return true;
            }

            MessageBox.Show(
                featureName + "\r\n\r\n" +
                "Diese Funktion ist nur für das Publisher-Konto von Nordlicht Software verfügbar.",
                "PC Guard – Publisher-Funktion",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            return false;
        }

        /// <summary>
        /// Offers to open the license page and does so only when the user answers Yes.
        /// </summary>
        private void ShowLicenseRequiredMessage(string featureName)
        {
            var result = MessageBox.Show(
                featureName + "\r\n\r\n" +
                "Diese Funktion ist Bestandteil von PC Guard Pro.\r\n\r\n" +
                "Mit PC Guard Pro stehen Ihnen erweiterte Diagnose-, Reparatur- und Analysefunktionen zur Verfügung.\r\n\r\n" +
                "Möchten Sie Ihre Lizenzinformationen öffnen?",
                "PC Guard Pro",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result == MessageBoxResult.Yes)
            {
                OpenLicensePage();
            }
        }


        /// <summary>
        /// Locks or unlocks the two repair buttons from HasProAccess. Locked buttons are dimmed to
        /// 0.55 opacity, and publishers get their own tooltip on the repair center button.
        /// </summary>
        private void UpdateLicenseFeatureAccess()
        {
            bool canUseProFeatures = HasProAccess();
            bool isPublisherAccount = HasPublisherAccess();

            if (repairCenterButton != null)
            {
                repairCenterButton.IsEnabled = canUseProFeatures;
                repairCenterButton.Opacity = canUseProFeatures ? 1.0 : 0.55;
                repairCenterButton.ToolTip = canUseProFeatures
                    ? (isPublisherAccount ? "Publisher – alle Funktionen freigeschaltet" : "PC Guard Pro – Reparaturcenter")
                    : "PC Guard Pro erforderlich";
            }

            if (autoRepairButton != null)
            {
                autoRepairButton.IsEnabled = canUseProFeatures;
                autoRepairButton.Opacity = canUseProFeatures ? 1.0 : 0.55;
                autoRepairButton.ToolTip = canUseProFeatures
                    ? "Automatische Fehlerbehebung"
                    : "PC Guard Pro erforderlich";
            }
        }

        /// <summary>
        /// Builds the dark rounded card used as a container on the license page. Each call creates
        /// new brushes, so cards never share brush instances.
        /// </summary>
        private System.Windows.Controls.Border CreateLicenseCard()
        {
            return new System.Windows.Controls.Border
            {
                Background = new SolidColorBrush(Color.FromRgb(17, 25, 39)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(40, 53, 76)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Margin = new Thickness(0, 0, 0, 16)
            };
        }

        /// <summary>
        /// Builds a bold blue section heading with space beneath it, for use inside a license card.
        /// </summary>
        private TextBlock CreateLicenseTitle(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 12,
                FontWeight = FontWeights.Bold,
                Foreground = BlueBrush,
                Margin = new Thickness(0, 0, 0, 12)
            };
        }

}
