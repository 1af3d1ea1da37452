/*
 * Installs one chosen update on a worker thread while the search button and update grid are
 * locked, then shows the outcome in the status text, the description and a message box. A
 * successful result also refreshes the update list, while a failed result or a thrown exception
 * ends in a red status and an error dialog.
 */
using System;
using System.Threading.Tasks;
using System.Windows;

namespace PCGuard.App
{
    public partial class MainWindow : Window
    {
        // ===============================================================
        // NATIVE WINDOWS UPDATE
        // ===============================================================

        private async Task InstallSelectedUpdateAsync(UpdateItem selectedUpdate)
        {
            // Any exception from the install call or the refresh lands in the catch below, so the
            // UI never stays in the preparing state.
            try
            {
            // Both controls are locked before any await so no second install or search can start
            // until the finally block re-enables them.
            SearchUpdatesButton.IsEnabled = false;
            UpdatesDataGrid.IsEnabled = false;

            UpdateMainStatusText.Text = "Update wird vorbereitet...";
            UpdateMainStatusText.Foreground = BlueBrush;
            UpdateDescriptionText.Text =
                "PC Guard verbindet sich direkt mit dem Windows Update Agent.";

            // Task.Run keeps the blocking install off the UI thread, and the await resumes on the
            // UI thread, so the control updates after it need no dispatching.
            UpdateInstallResult installResult =
                await Task.Run(() =>
            {
                 return InstallWindowsUpdate(selectedUpdate);
            });

            UpdateMainStatusText.Text =
                installResult.Success
                ? "Installation abgeschlossen"
                : "Installation fehlgeschlagen";

            UpdateMainStatusText.Foreground =
                installResult.Success
                ? GreenBrush
                : RedBrush;

     
            UpdateDescriptionText.Text =
                installResult.Message;


            if (installResult.Success)
            {
                // The icon depends on RebootRequired: a warning when a restart is needed,
                // otherwise information.
                MessageBox.Show(
                    installResult.Message + "\n\n" +
                    selectedUpdate.Title,
                    "PC Guard",
                    MessageBoxButton.OK,
                    installResult.RebootRequired
                        ? MessageBoxImage.Warning
                        : MessageBoxImage.Information);

                // The list is refreshed only after the dialog is closed, because MessageBox.Show
                // blocks until then.
                await RefreshUpdatesAfterInstallationAsync();
            }
            else
            {
                MessageBox.Show(
                    installResult.Message + "\n\n" +
                    "PC Guard hat die genaue Rückmeldung des Windows Update Agent ausgewertet. Bitte den angegebenen HResult beachten.",
                    "PC Guard – Windows Update",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }

            }
            catch (Exception ex)
            {
                UpdateMainStatusText.Text =
                    "Installation fehlgeschlagen";

                UpdateMainStatusText.Foreground =
                    RedBrush;

                UpdateDescriptionText.Text =
                    "Das Update konnte nicht installiert werden.";

                MessageBox.Show(
                    "Das Update konnte nicht installiert werden.\n\n" +
                    ex.Message,
                    "PC Guard",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
            finally
            {
            // This runs after success, failure and exceptions alike, so the controls are always
            // unlocked again.
            UpdatesDataGrid.IsEnabled = true;
            SearchUpdatesButton.IsEnabled = true;
            }
        }

    }
}
