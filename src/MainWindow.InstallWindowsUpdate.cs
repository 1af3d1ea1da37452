/*
 * Re-finds one chosen pending update in a fresh Windows Update Agent search, accepts its licence,
 * downloads it if needed, installs it, and turns the agent's result codes into an
 * UpdateInstallResult. A single COM update session is the parent of the searcher, downloader and
 * installer. The matched update object sits in a one-item collection that the downloader and
 * installer share. Status text goes to UpdateDescriptionText through its dispatcher. Every exit
 * path returns a result, including caught exceptions, so callers read the outcome instead of
 * handling errors.
 */
using System.Diagnostics.Eventing.Reader;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;
using System.Text.Json;
using Microsoft.Win32;
namespace PCGuard.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Blocks on each agent call (search, download, install) until it finishes. It compares the
        /// candidates against the selected item's UpdateId, Title and KB, which must come from an
        /// earlier search.
        /// </summary>
        private UpdateInstallResult InstallWindowsUpdate(UpdateItem selectedUpdate)
        {
            try
            {
                // GetTypeFromProgID returns null when the ProgID is not registered, which makes
                // the early return below the path for systems without the agent.
                Type? sessionType =
                    Type.GetTypeFromProgID("Microsoft.Update.Session");

                if (sessionType is null)
                {
                    return UpdateInstallResult.Failed(
                        "Der Windows Update Agent ist auf diesem System nicht verfügbar.");
                }

                dynamic updateSession =
                    Activator.CreateInstance(sessionType)!;

                // Identifies this caller to the agent; the downloader and installer below are
                // given the same value.
                updateSession.ClientApplicationID = "PC Guard";

                // Invoke runs the text change on the text block's UI thread and waits for it, so
                // the update shows before the long blocking search starts.
                UpdateDescriptionText.Dispatcher.Invoke(() =>
                {
                    UpdateDescriptionText.Text =
                        "PC Guard sucht das ausgewählte Update erneut...";
                });

                dynamic searcher =
                    updateSession.CreateUpdateSearcher();

                // Standard agent search syntax: only updates that are neither installed nor
                // hidden, the same set the user picked from.
                dynamic searchResult =
                    searcher.Search("IsInstalled=0 and IsHidden=0");

                dynamic? selectedUpdateObject = null;

                // The first candidate that matches ends the loop, so with duplicates the earlier
                // entry in the search result wins.
                foreach (dynamic candidateUpdate
                         in searchResult.Updates)
                {
                    string candidateUpdateIdentity =
                        GetUpdateIdentity(candidateUpdate);

                    string candidateTitle =
                        Convert.ToString(
                            candidateUpdate.Title) ?? "";

                    string candidateKb =
                        GetUpdateKbString(candidateUpdate);

                    // An identity match counts only when the selected item has a non-blank
                    // UpdateId; a blank one would otherwise match any candidate whose identity
                    // string is also empty.
                    bool sameIdentity =
                        !string.IsNullOrWhiteSpace(
                            selectedUpdate.UpdateId)
                        &&
                        string.Equals(
                            candidateUpdateIdentity,
                            selectedUpdate.UpdateId,
                            StringComparison.OrdinalIgnoreCase);

                    // Fallback match on title plus KB, both case-insensitive. Example: a selected
                    // item with KB "–" and title "X" matches the first candidate titled "x"
                    // whatever its KB. With KB "KB123" the candidate's KB string must also equal
                    // "KB123".
                    bool sameTitleAndKb =
                        string.Equals(
                            candidateTitle,
                            selectedUpdate.Title,
                            StringComparison.OrdinalIgnoreCase)
                        &&
                        (
                            selectedUpdate.KB == "–"
                            ||
                            string.Equals(
                                candidateKb,
                                selectedUpdate.KB,
                                StringComparison.OrdinalIgnoreCase)
                        );

                    if (sameIdentity || sameTitleAndKb)
                    {
                        selectedUpdateObject =
                            candidateUpdate;

                        break;
                    }
                }

                // The pending list can change between the user's search and this call. A vanished
                // update ends here before any download.
                if (selectedUpdateObject == null)
                {
                    return UpdateInstallResult.Failed(
                        "Das ausgewählte Update ist inzwischen nicht mehr verfügbar. Bitte erneut nach Updates suchen.");
                }

                // Install is refused while the update itself reports that a restart is pending, so
                // nothing is downloaded or installed in that state.
                if (Convert.ToBoolean(
                    selectedUpdateObject.RebootRequired))
                {
                    return UpdateInstallResult.Failed(
                        "Vor der Installation dieses Updates ist zunächst ein Windows-Neustart erforderlich.");
                }

                Type? updateCollectionType =
                    Type.GetTypeFromProgID(
                        "Microsoft.Update.UpdateColl");

                if (updateCollectionType is null)
                {
                    return UpdateInstallResult.Failed(
                        "Die Windows Update Collection konnte nicht erstellt werden.");
                }

                // Both the downloader and the installer take this same one-item collection. That
                // is why index 0 is the only per-update result read later.
                dynamic singleUpdateCollection =
                    Activator.CreateInstance(
                        updateCollectionType)!;

                singleUpdateCollection.Add(
                    selectedUpdateObject);

                // Licence acceptance is attempted only when not yet accepted. Any exception from
                // reading or accepting is ignored, and the flow goes on to download.
                try
                {
                    if (
                        Convert.ToBoolean(
                            selectedUpdateObject.EulaAccepted)
                        == false)
                    {
                        selectedUpdateObject.AcceptEula();
                    }
                }
                catch
                {
                }

                // Chooses between downloading now or going straight to install.
                bool downloaded =
                    Convert.ToBoolean(
                        selectedUpdateObject.IsDownloaded);

                if (!downloaded)
                {
                    UpdateDescriptionText.Dispatcher.Invoke(() =>
                    {
                        UpdateDescriptionText.Text =
                            "Update wird über den Windows Update Agent heruntergeladen...";
                    });

                    dynamic downloader =
                        updateSession.CreateUpdateDownloader();

                    downloader.ClientApplicationID = "PC Guard";
                    downloader.Updates = singleUpdateCollection;

                    dynamic downloadResult =
                        downloader.Download();

                    // The overall codes are kept so that failure messages can show them next to
                    // the per-update codes.
                    int downloadResultCode =
                        Convert.ToInt32(
                            downloadResult.ResultCode);

                    int downloadHResult =
                        Convert.ToInt32(
                            downloadResult.HResult);

                    dynamic? downloadedUpdate =
                        null;

                    // If the per-update result cannot be read, downloadedUpdate stays null and the
                    // overall code alone decides success below.
                    try
                    {
                        downloadedUpdate =
                            downloadResult
                            .GetUpdateResult(0);
                    }
                    catch
                    {
                    }

                    if (downloadedUpdate != null)
                    {
                        int updateDownloadResultCode =
                            Convert.ToInt32(
                                downloadedUpdate.ResultCode);

                        int updateDownloadHResult =
                            Convert.ToInt32(
                                downloadedUpdate.HResult);

                        // Only codes 2 and 3 count as success. Example: a per-update code of 4
                        // fails here even when the overall code is 2, and the message shows both
                        // pairs.
                        if (
                            updateDownloadResultCode != 2
                            && updateDownloadResultCode != 3)
                        {
                            return UpdateInstallResult.Failed(
                                $"Der Download des Updates ist fehlgeschlagen.\n\n" +
                                $"Download-Ergebniscode: {updateDownloadResultCode}\n" +
                                $"Download-HResult: {FormatHResult(updateDownloadHResult)}\n" +
                                $"Gesamt-Ergebniscode: {downloadResultCode}\n" +
                                $"Gesamt-HResult: {FormatHResult(downloadHResult)}");
                        }
                    }
                    else if (
                        downloadResultCode != 2
                        && downloadResultCode != 3)
                    {
                        return UpdateInstallResult.Failed(
                            $"Der Download des Updates ist fehlgeschlagen.\n\n" +
                            $"Gesamt-Ergebniscode: {downloadResultCode}\n" +
                            $"Gesamt-HResult: {FormatHResult(downloadHResult)}");
                    }

                    // Re-reads IsDownloaded on the update object after a download the result codes
                    // called successful. A still-false flag ends the run.
                    if (
                        Convert.ToBoolean(
                            selectedUpdateObject.IsDownloaded)
                        == false)
                    {
                        return UpdateInstallResult.Failed(
                            $"Windows Update meldet, dass der Download nicht abgeschlossen wurde.\n\n" +
                            $"Download-Ergebniscode: {downloadResultCode}\n" +
                            $"Download-HResult: {FormatHResult(downloadHResult)}");
                    }
                }
                else
                {
                    UpdateDescriptionText.Dispatcher.Invoke(() =>
                    {
                        UpdateDescriptionText.Text =
                            "Update ist bereits heruntergeladen. Installation wird gestartet...";
                    });
                }

                // Runs after both branches, so this text replaces whichever message was set just
                // above.
                UpdateDescriptionText.Dispatcher.Invoke(() =>
                {
                    UpdateDescriptionText.Text =
                        "Update wurde heruntergeladen. Installation wird gestartet...";
                });

                dynamic installer =
                    updateSession.CreateUpdateInstaller();

                installer.ClientApplicationID = "PC Guard";
                // No prompts for installation source media and no forced install; the update
                // installs under the agent's normal rules.
                installer.AllowSourcePrompts = false;
                installer.IsForced = false;
                installer.Updates = singleUpdateCollection;

                // Checked after the installer is set up but before Install, so a busy agent ends
                // the run without starting anything.
                if (
                    Convert.ToBoolean(
                        installer.IsBusy))
                {
                    return UpdateInstallResult.Failed(
                        "Windows Update führt bereits eine andere Installation durch. Bitte später erneut versuchen.");
                }

                dynamic installationResult =
                    installer.Install();

                // Overall result of the install call. The per-update result read below takes
                // precedence for the success decision.
                int resultCode =
                    Convert.ToInt32(
                        installationResult.ResultCode);

                int hResult =
                    Convert.ToInt32(
                        installationResult.HResult);

                bool rebootRequired =
                    Convert.ToBoolean(
                        installationResult.RebootRequired);

                // Defaults to the overall values, which stand if reading the per-update result
                // throws.
                int updateResultCode = resultCode;
                int updateHResult = hResult;

                try
                {
                    dynamic singleUpdateResult =
                        installationResult.GetUpdateResult(0);

                    updateResultCode =
                        Convert.ToInt32(
                            singleUpdateResult.ResultCode);

                    updateHResult =
                        Convert.ToInt32(
                            singleUpdateResult.HResult);
                }
                catch
                {
                }

                // Same rule as for download: per-update code 2 or 3 is success, anything else
                // fails. Example: overall 2 with per-update 5 is reported as a failure with both
                // codes listed.
                bool succeeded =
                    updateResultCode == 2
                    || updateResultCode == 3;

                if (!succeeded)
                {
                    return UpdateInstallResult.Failed(
                        $"Windows Update konnte das Update nicht erfolgreich installieren.\n\n" +
                        $"Gesamt-Ergebniscode: {resultCode}\n" +
                        $"Gesamt-HResult: {FormatHResult(hResult)}\n" +
                        $"Update-Ergebniscode: {updateResultCode}\n" +
                        $"Update-HResult: {FormatHResult(updateHResult)}\n" +
                        $"Neustart erforderlich: {(rebootRequired ? "Ja" : "Nein")}");
                }

                // The restart flag comes from the overall installation result, not from the
                // per-update entry, and is passed on so the caller can act on it.
                return UpdateInstallResult.Succeeded(
                    rebootRequired
                        ? "Das Update wurde erfolgreich installiert. Ein Neustart ist erforderlich."
                        : "Das Update wurde erfolgreich installiert. Kein Neustart ist erforderlich.",
                    rebootRequired);
            }
            catch (COMException comException)
            {
                // This handler sits before the general one so that agent COM errors get their
                // HResult shown in the message.
                return UpdateInstallResult.Failed(
                    "Der Windows Update Agent hat einen COM-Fehler zurückgegeben.\n\n" +
                    $"HResult: {FormatHResult(comException.HResult)}\n" +
                    $"Meldung: {comException.Message}");
            }
            catch (Exception ex)
            {
                // Any other exception ends as a failed result holding only its message text.
                return UpdateInstallResult.Failed(
                    "Fehler bei der Windows-Update-Installation:\n\n" +
                    ex.Message);
            }
        }
    }
}
