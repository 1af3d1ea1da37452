/*
 * Finds pending driver updates through the Windows Update Agent COM API, runs the general update
 * search off the UI thread, and fills the update page with count, total size and service state.
 * The driver search runs on a worker thread and hands each row to the UI thread one at a time. COM
 * failures are rethrown as InvalidOperationException with a formatted HResult. The JSON and date
 * helpers return a fallback value instead of throwing.
 */
using System;
using System.Globalization;

namespace PCGuard.App;

public partial class MainWindow
{
    private void SearchWindowsDriverUpdates()
    {
        try
        {
            // When no COM class is registered under this ProgID the lookup returns null, so the
            // agent's absence is caught here before Activator is called.
            Type? sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");

            if (sessionType is null)
                throw new InvalidOperationException("Der Windows Update Agent ist auf diesem System nicht verfügbar.");

            // Everything below is late-bound through dynamic, so a misspelled member only fails at
            // run time. The client ID is set on the session before the searcher is created from
            // it.
            dynamic updateSession = Activator.CreateInstance(sessionType)!;
            updateSession.ClientApplicationID = "PC Guard";

            dynamic searcher = updateSession.CreateUpdateSearcher();

            // Windows Update Agent Filter für verfügbare Hardware-/Treibergeräteupdates.
            dynamic searchResult = searcher.Search("IsInstalled=0 and IsHidden=0 and Type='Driver'");

            // The COM collection is cast to IEnumerable so foreach can walk it while each element
            // stays dynamic.
            foreach (dynamic update in (System.Collections.IEnumerable)searchResult.Updates)
            {
                string title = Convert.ToString(update.Title) ?? "Unbekanntes Treiberupdate";
                string kb = GetUpdateKbString(update);
                string updateId = GetUpdateIdentity(update);
                // Zero means unknown size: it stays zero when MaxDownloadSize cannot be read and
                // later shows as a dash. For example, 52428800 bytes / 1024 / 1024 gives 50.0 MB.
                double sizeMb = 0;

                try
                {
                    sizeMb = Math.Round(Convert.ToDouble(update.MaxDownloadSize) / 1024 / 1024, 1);
                }
                catch
                {
                }

                // A failed IsDownloaded read keeps this default rather than dropping the update.
                string status = "Update verfügbar";

                try
                {
                    if (Convert.ToBoolean(update.IsDownloaded))
                        status = "Heruntergeladen";
                }
                catch
                {
                }

                // Invoke blocks this worker until the UI thread has added the row, so rows appear
                // in search order.
                Dispatcher.Invoke(() =>
                {
                    DriverUpdateItems.Add(new DriverUpdateItem
                    {
                        Title = title,
                        KB = string.IsNullOrWhiteSpace(kb) ? "–" : kb,
                        Size = sizeMb > 0 ? $"{sizeMb:F1} MB" : "–",
                        Status = status,
                        SizeMb = sizeMb,
                        UpdateId = updateId
                    });
                });
            }
        }
        catch (System.Runtime.InteropServices.COMException ex)
        {
            // Only COM errors are wrapped here; any other exception leaves the method unchanged.
            throw new InvalidOperationException(
                $"Windows Update konnte nicht nach Treiberupdates suchen.\n\nHResult: {FormatHResult(ex.HResult)}\nMeldung: {ex.Message}",
                ex);
        }
    }

    private int GetJsonInt(System.Text.Json.JsonElement element, string property)
    {
        try
        {
            // TryGetProperty throws when the element is not an object, and the catch turns that
            // into 0. A missing property gives 0, an Int32 number is returned directly, and the
            // text "42" parses to 42. A number such as 3.5 fails both checks and gives 0.
            if (!element.TryGetProperty(property, out var value))
                return 0;

            if (value.ValueKind == System.Text.Json.JsonValueKind.Number && value.TryGetInt32(out int number))
                return number;

            return int.TryParse(value.ToString(), out number) ? number : 0;
        }
        catch
        {
            return 0;
        }
    }

    /// <summary>
    /// Blank input gives an empty string. Text that parses under the invariant culture, the form of
    /// the driver script's [string] cast, is rewritten as day.month.year, and anything else comes
    /// back trimmed.
    /// </summary>
    private string FormatDriverDate(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return "";

        try
        {
            string clean = value.Trim();

            if (DateTime.TryParse(clean, CultureInfo.InvariantCulture, out DateTime parsed))
                return parsed.ToString("dd.MM.yyyy");

            return clean;
        }
        catch
        {
            return value;
        }
    }
    /// <summary>
    /// Only switches to the update page and checks the service; no search starts here.
    /// </summary>
    private void UpdateCheckButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        ShowPage(UpdatesPage);
        SetActiveNavigationButton(UpdatesButton);
        CheckUpdateService();
    }

    /// <summary>
    /// Disabling the button until the finally block keeps a second search from starting while this
    /// one runs. UpdateItems is cleared on the UI thread before the worker starts.
    /// </summary>
    private async void SearchUpdatesButton_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        try
        {
            SearchUpdatesButton.IsEnabled = false;
            UpdateMainStatusText.Text = "Suche läuft...";
            UpdateMainStatusText.Foreground = BlueBrush;
            UpdateDescriptionText.Text = "Windows Update Agent sucht nach verfügbaren Updates.";
            UpdateCountText.Text = "…";
            UpdateSizeText.Text = "…";

            UpdateItems.Clear();

            if (IsWindowsUpdateServiceRunning())
            {
                UpdateServiceText.Text = "Aktiv";
                UpdateServiceText.Foreground = GreenBrush;
            }
            else
            {
                UpdateServiceText.Text = "Bereit für Suche";
                UpdateServiceText.Foreground = OrangeBrush;
                UpdateDescriptionText.Text = "Der Windows Update Dienst läuft derzeit nicht dauerhaft. Windows darf ihn für die Update-Suche automatisch starten.";
            }

            // The await resumes on the UI thread, so the updates below may touch controls.
            // Exceptions from the search surface here and reach the catch below.
            await System.Threading.Tasks.Task.Run(SearchWindowsUpdates);

            int count = UpdateItems.Count;
            UpdateCountText.Text = count.ToString();

            // Items whose size could not be read add 0, so the total can be lower than the real
            // download size.
            double size = UpdateItems.Sum(x => x.SizeMb);
            UpdateSizeText.Text = $"{size:F1} MB";

            currentUpdateStatus = count == 0
                ? "Keine Updates verfügbar"
                : $"{count} Update(s) verfügbar";

            UpdateStatusText.Text = count == 0 ? "Aktuell" : $"{count} verfügbar";

            // The service is checked again because its state may have changed during the search.
            bool running = IsWindowsUpdateServiceRunning();
            UpdateServiceText.Text = running ? "Aktiv" : "Bereit / beendet";
            UpdateServiceText.Foreground = running ? GreenBrush : OrangeBrush;

            if (count == 0)
            {
                UpdateMainStatusText.Text = "System aktuell";
                UpdateMainStatusText.Foreground = GreenBrush;
                UpdateDescriptionText.Text = "Windows Update meldet derzeit keine verfügbaren Updates.";
            }
            else
            {
                UpdateMainStatusText.Text = $"{count} Update(s) verfügbar";
                UpdateMainStatusText.Foreground = OrangeBrush;
                UpdateDescriptionText.Text = "Windows Update hat ausstehende Updates gefunden. PC Guard installiert diese in diesem Schritt noch nicht.";
            }

            UpdateListFooterText.Text = $"{count} verfügbare Update(s) gefunden.";
        }
        catch (Exception ex)
        {
            UpdateMainStatusText.Text = "Fehler";
            UpdateMainStatusText.Foreground = RedBrush;
            UpdateDescriptionText.Text = "Die Update-Suche konnte nicht abgeschlossen werden.";
            System.Windows.MessageBox.Show("Fehler bei der Windows-Update-Suche:\n\n" + ex.Message,
                "PC Guard", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
        }
        finally
        {
            SearchUpdatesButton.IsEnabled = true;
        }
    }

    private void UpdatesDataGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Clearing the selection leaves the previous hint in place.
        if (UpdatesDataGrid.SelectedItem is UpdateItem update)
        {
            UpdateDescriptionText.Text = $"Ausgewählt: {update.Title}. Doppelklick zum Installieren.";
        }
    }

    private async void UpdatesDataGrid_MouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The selected row is used even if the double-click landed outside it. With no selection
        // nothing happens.
        if (UpdatesDataGrid.SelectedItem is not UpdateItem selected)
            return;

        var result = System.Windows.MessageBox.Show(
            "Möchtest du dieses Windows-Update wirklich installieren?\n\n" +
            $"{selected.Title}\n" +
            $"KB: {selected.KB}\n" +
            $"Größe: {selected.Size}\n\n" +
            "PC Guard sucht das Update erneut über den Windows Update Agent, lädt es bei Bedarf herunter und startet anschließend die Installation. Ein Neustart kann erforderlich sein.",
            "Update installieren",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question
        );

        if (result != System.Windows.MessageBoxResult.Yes)
            return;

        // Installation runs only after an explicit Yes. Exceptions from it are not caught in this
        // handler.
        await InstallSelectedUpdateAsync(selected);
    }
}
