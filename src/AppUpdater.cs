/*
 * Reads a JSON version file from an update server and compares its version with the entry
 * assembly's version. If the user agrees, it downloads the installer to the temp folder, starts it
 * and shuts the application down. CheckForUpdatesAsync drives the whole flow, using
 * GetCurrentVersion for the local side and UpdateInfo as the JSON shape. The
 * showAlreadyUpToDateMessage flag decides whether failures and the up-to-date result are shown or
 * silently dropped. The update offer itself is shown whenever a newer version parses successfully.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Windows;

namespace PCGuard.App;

internal static class AppUpdater
{
    private const string VersionInfoUrl =
        "https://updates.example/pcguard/version.json";

    private const string UpdateFileName =
        "PCGuard_Update_Setup.exe";

    /// <summary>
    /// Errors from the check or the download end in one of the catch blocks below, and each block
    /// shows a message only when the flag is set. One HttpClient serves both the version request
    /// and the installer download.
    /// </summary>
    public static async Task CheckForUpdatesAsync(bool showAlreadyUpToDateMessage = false)
    {
        try
        {
            var currentVersion = GetCurrentVersion();

            using var client = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(10)
            };

            var json = await client.GetStringAsync(VersionInfoUrl);

            var options = new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            };

            // Case-insensitive matching lets keys such as version or downloadUrl fill the
            // properties. Missing keys leave them null, which the check below treats like an
            // unreadable file, while malformed JSON throws JsonException.
            var update = JsonSerializer.Deserialize<UpdateInfo>(json, options);

            if (update == null ||
                string.IsNullOrWhiteSpace(update.Version) ||
                string.IsNullOrWhiteSpace(update.DownloadUrl))
            {
                if (showAlreadyUpToDateMessage)
                {
                    MessageBox.Show(
                        "Die Update-Information konnte nicht gelesen werden.",
                        "PC Guard – Updateprüfung",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return;
            }

            // Version.TryParse needs at least a major and a minor part: "2.1" and "2.1.0" parse,
            // but "2" and "v2.1" do not.
            if (!Version.TryParse(update.Version, out var latestVersion))
            {
                if (showAlreadyUpToDateMessage)
                {
                    MessageBox.Show(
                        "Die Versionsnummer auf dem Update-Server ist ungültig.",
                        "PC Guard – Updateprüfung",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }

                return;
            }

            // Unset parts count as lower than zero, so a server value of "2.1" is not newer than a
            // local 2.1.0 and no update is offered, while "2.1.1" is.
            if (latestVersion <= currentVersion)
            {
                if (showAlreadyUpToDateMessage)
                {
                    MessageBox.Show(
                        $"PC Guard ist bereits auf dem neuesten Stand.\n\n" +
                        $"Installierte Version: {currentVersion}",
                        "PC Guard – Updateprüfung",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                return;
            }

            var message =
                $"Eine neue Version von PC Guard ist verfügbar.\n\n" +
                $"Installierte Version: {currentVersion}\n" +
                $"Neue Version: {latestVersion}\n\n" +
                $"Möchten Sie die neue Version jetzt installieren?";

            var result = MessageBox.Show(
                message,
                "PC Guard – Neue Version verfügbar",
                MessageBoxButton.YesNo,
                MessageBoxImage.Information);

            if (result != MessageBoxResult.Yes)
                return;

            // The user asked for the update, so a failed download is reported from here on even
            // when the check ran automatically at start.
            showAlreadyUpToDateMessage = true;

            // The fixed name means every download lands on the same path and replaces any earlier
            // installer.
            var tempFile = Path.Combine(
                Path.GetTempPath(),
                UpdateFileName);

            // A failed delete is ignored here; FileMode.Create below truncates an existing file
            // anyway, or throws if it is still locked, which the general catch reports.
            try
            {
                if (File.Exists(tempFile))
                    File.Delete(tempFile);
            }
            catch
            {
            }

            // MessageBox.Show is modal, so the download only starts after the user dismisses this
            // notice.
            MessageBox.Show(
                "Die neue PC-Guard-Version wird jetzt heruntergeladen.\n\n" +
                "Bitte warten Sie einen Moment.",
                "PC Guard – Update",
                MessageBoxButton.OK,
                MessageBoxImage.Information);

            // ResponseHeadersRead limits the client's 10-second timeout to the response headers;
            // the installer itself is streamed into the file below however long that takes.
            using var response =
                await client.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead);

            // A non-success status throws HttpRequestException, which is reported as an
            // unreachable server because the flag was set above.
            response.EnsureSuccessStatusCode();

            // Both streams are closed at the end of this block, before the file is checked and
            // launched.
            await using (var inputStream =
                       await response.Content.ReadAsStreamAsync())
            await using (var outputStream =
                       new FileStream(
                           tempFile,
                           FileMode.Create,
                           FileAccess.Write,
                           FileShare.None))
            {
                await inputStream.CopyToAsync(outputStream);
            }

            if (!File.Exists(tempFile))
            {
                MessageBox.Show(
                    "Der Update-Installer konnte nicht erstellt werden.",
                    "PC Guard – Update fehlgeschlagen",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);

                return;
            }

            // UseShellExecute lets Windows start the installer through the shell, as if the user
            // had opened the file.
            var startInfo = new ProcessStartInfo
            {
                FileName = tempFile,
                UseShellExecute = true,
                WorkingDirectory =
                    Path.GetDirectoryName(tempFile)
                    ?? Path.GetTempPath()
            };

            Process.Start(startInfo);

            // Shutdown follows immediately, without waiting for the installer process.
            Application.Current.Shutdown();
        }
        catch (HttpRequestException)
        {
            if (showAlreadyUpToDateMessage)
            {
                MessageBox.Show(
                    "Der Update-Server konnte nicht erreicht werden.\n\n" +
                    "Bitte prüfen Sie Ihre Internetverbindung.",
                    "PC Guard – Updateprüfung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (TaskCanceledException)
        {
            // HttpClient reports its 10-second timeout as TaskCanceledException, so a slow version
            // request or slow response headers end up here.
            if (showAlreadyUpToDateMessage)
            {
                MessageBox.Show(
                    "Die Updateprüfung hat zu lange gedauert.\n\n" +
                    "Bitte versuchen Sie es später erneut.",
                    "PC Guard – Updateprüfung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (JsonException)
        {
            if (showAlreadyUpToDateMessage)
            {
                MessageBox.Show(
                    "Die Update-Information auf dem Server ist fehlerhaft.",
                    "PC Guard – Updateprüfung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
        catch (Exception ex)
        {
            // Anything else, such as file or process-start errors, lands here and shows the
            // exception's own message.
            if (showAlreadyUpToDateMessage)
            {
                MessageBox.Show(
                    "Die Updateprüfung konnte nicht durchgeführt werden.\n\n" +
                    ex.Message,
                    "PC Guard – Updateprüfung",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
            }
        }
    }

    private static Version GetCurrentVersion()
    {
        var version = Assembly.GetEntryAssembly()?.GetName().Version;

        if (version != null)
        {
            return new Version(
                version.Major,
                version.Minor,
                version.Build < 0 ? 0 : version.Build);
        }

        return new Version(1, 0, 0);
    }

    /// <summary>
    /// Shape of the version JSON; both properties stay null when their keys are absent.
    /// </summary>
    private sealed class UpdateInfo
    {
        public string? Version { get; set; }

        public string? DownloadUrl { get; set; }
    }
}
