/*
 * Lists pending Windows updates by querying the Windows Update Agent through late-bound COM for
 * updates that are neither installed nor hidden. A background search turns each update into an
 * UpdateItem and adds it to UpdateItems on the UI thread. The refresh method then rebuilds the
 * count, total size and status texts from that list. Helpers read each update's identity and KB
 * numbers and format HRESULT codes, returning empty strings instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace PCGuard.App;

public partial class MainWindow : Window
{
    private string GetUpdateIdentity(dynamic? update)
    {
        // Any failure, including a null update, a missing property or a binding error, yields an
        // empty ID instead of an exception.
        try
        {
            dynamic identity = update.Identity;
            return Convert.ToString(identity.UpdateID) ?? "";
        }
        catch
        {
            return "";
        }
    }

    private string FormatHResult(int hResult)
    {
        // The uint cast makes negative HRESULTs print as unsigned eight-digit hex, so -1 becomes
        // 0xFFFFFFFF.
        return $"0x{(uint)hResult:X8}";
    }

    private string GetUpdateKbString(dynamic update)
    {
        try
        {
            object? kbObject = update.KBArticleIDs;
            var parts = new List<string>();
            if (kbObject != null)
            {
                // KBArticleIDs is read as a plain enumerable and blank entries are dropped, so
                // "123", "" and "456" join to "123, 456".
                foreach (var item in (System.Collections.IEnumerable)kbObject)
                {
                    string value = Convert.ToString(item) ?? "";
                    if (!string.IsNullOrWhiteSpace(value))
                        parts.Add(value);
                }
            }

            return string.Join(", ", parts);
        }
        catch
        {
            return "";
        }
    }

    private async Task RefreshUpdatesAfterInstallationAsync()
    {
        await Task.Delay(500);

        // The search only appends, so the old list must be cleared first, here on the UI thread.
        UpdateItems.Clear();
        // Dispatcher.Invoke inside the search is synchronous, so every item is in UpdateItems when
        // this await returns. Search exceptions reach the caller here.
        await Task.Run(() => SearchWindowsUpdates());

        int count = UpdateItems.Count;
        // Updates whose size could not be read carry SizeMb 0 and add nothing to the total.
        double sum = UpdateItems.Sum(x => x.SizeMb);
        UpdateCountText.Text = count.ToString();
        UpdateSizeText.Text = $"{sum:F1} MB";
        currentUpdateStatus = count == 0
            ? "Keine Updates verfügbar"
            : $"{count} Update(s) verfügbar";
        UpdateStatusText.Text = count == 0 ? "Aktuell" : $"{count} verfügbar";
        UpdateMainStatusText.Text = count == 0 ? "System aktuell" : $"{count} Update(s) verfügbar";
        UpdateMainStatusText.Foreground = count == 0 ? GreenBrush : OrangeBrush;
        UpdateListFooterText.Text = $"{count} verfügbare Update(s) gefunden.";
    }

    private void SearchWindowsUpdates()
    {
        try
        {
            var sessionType = Type.GetTypeFromProgID("Microsoft.Update.Session");
            if (sessionType == null)
                throw new InvalidOperationException("Der Windows Update Agent ist auf diesem System nicht verfügbar.");

            dynamic updateSession = Activator.CreateInstance(sessionType)!;
            updateSession.ClientApplicationID = "PC Guard";

            dynamic searcher = updateSession.CreateUpdateSearcher();
            dynamic result = searcher.Search("IsInstalled=0 and IsHidden=0");

            foreach (dynamic update in result.Updates)
            {
                string title = Convert.ToString(update.Title) ?? "Unbekanntes Update";
                string kb = GetUpdateKbString(update);
                double sizeMb = 0;
                try
                {
                    double maxSize = Convert.ToDouble(update.MaxDownloadSize);
                    // MaxDownloadSize is in bytes, so 157286400 bytes becomes 150.0 MB.
                    sizeMb = Math.Round(maxSize / 1024d / 1024d, 1);
                }
                catch { sizeMb = 0; }

                bool isDownloaded = false;
                bool rebootRequired = false;
                try { isDownloaded = Convert.ToBoolean(update.IsDownloaded); } catch { }
                try { rebootRequired = Convert.ToBoolean(update.RebootRequired); } catch { }
                string status = isDownloaded ? "Heruntergeladen" : "Ausstehend";
                // A downloaded update that needs a restart shows "Heruntergeladen / Neustart".
                if (rebootRequired) status += " / Neustart";
                string updateId = GetUpdateIdentity(update);

                // Invoke blocks this worker thread until the item is added, so UpdateItems is only
                // changed on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    UpdateItems.Add(new UpdateItem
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
        catch (COMException ex)
        {
            // Only COM failures are wrapped with the hex HRESULT. The missing-agent exception and
            // other errors propagate unchanged.
            throw new InvalidOperationException(
                "Der Windows Update Agent konnte die Updates nicht durchsuchen.\n\n" +
                "HResult: " + FormatHResult(ex.HResult) + "\n" +
                "Meldung: " + ex.Message,
                ex);
        }
    }
}
