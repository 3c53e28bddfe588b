/*
 * Exports the saved clock inventory to a JSON file, listens on a UDP port for module publish
 * packets and checks message-board text before use. The export asks for confirmation when write
 * tokens would be included, writes the document through the settings store and reports how many
 * modules were written. The listener parses each datagram off the UI thread, then hands every
 * parsed record to the dispatcher, which updates the refresh status, the stored record, the
 * inventory list and the status text in that order.
 */
using System.Net.Sockets;
using System.Text;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Shared item template that renders the bound item's Display property as wrapping text.
    /// </summary>
    private static readonly FuncDataTemplate<object> DisplayTextItemTemplate = new((_, _) => new TextBlock
    {
        [!TextBlock.TextProperty] = new Binding("Display"),
        TextWrapping = TextWrapping.Wrap
    });

    private sealed class TransmissionTarget
    {
        public int ClockNumber { get; init; }
        public string GroupLetter { get; init; } = "A";
    }

    private sealed class SetupTemplateComboItem
    {
        public string Display { get; init; } = string.Empty;
        public string Key { get; init; } = string.Empty;
    }

    private sealed record EthernetModuleOperationFailure(
        EthernetModuleRecord Module,
        string Reason);

    private async Task ExportClockInventoryAsync()
    {
        if (StorageProvider is null)
        {
            return;
        }

        // Only an explicit false turns tokens off, so a checked, indeterminate or missing box
        // (null) keeps them in the export.
        var includeWriteTokens = EthernetIncludeWriteTokensCheckBox?.IsChecked != false;
        // The warning appears only when the catalog actually holds tokens that would be written
        // out.
        if (includeWriteTokens && InventoryCatalogContainsWriteTokens())
        {
            var allowed = await ShowConfirmAsync(
                "Export sensitive inventory",
                "This export will include write tokens. Treat the JSON file like a password list and store it securely.\n\nContinue?");
            if (!allowed)
            {
                return;
            }
        }

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export Clock Inventory",
            SuggestedFileName = "clock-inventory.json",
            FileTypeChoices =
            [
                new FilePickerFileType("Clock inventory JSON")
                {
                    Patterns = ["*.json"]
                }
            ]
        });

        // A cancelled picker yields null, and a file with no local path also returns null, so both
        // end the export silently.
        var path = file?.TryGetLocalPath();
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        try
        {
            // Building sits inside the try with saving, so a failure in either shows a dialog
            // instead of escaping the async method.
            var document = CreateEthernetInventoryDocument(includeWriteTokens);
            await _settingsStore.SaveAsync(path, document);
            var count = document.Modules.Count;
            ShowStatus(
                count == 1
                    ? includeWriteTokens
                        ? "Exported 1 clock from the saved inventory (including write tokens)."
                        : "Exported 1 clock from the saved inventory (metadata only)."
                    : includeWriteTokens
                        ? $"Exported {count} clocks from the saved inventory (including write tokens)."
                        : $"Exported {count} clocks from the saved inventory (metadata only).",
                2600,
                overrideHold: true);
        }
        catch (Exception ex)
        {
            await ShowInfoAsync("Export clock inventory", $"Export failed: {ex.Message}");
        }
    }

    private async Task ListenForEthernetPublishesAsync(int port, CancellationToken cancellationToken)
    {
        try
        {
            // Binding the port here means a port already in use raises a SocketException, which
            // the outer handler reports; the using closes the socket when the loop ends.
            using var udpClient = new UdpClient(port);
            while (!cancellationToken.IsCancellationRequested)
            {
                UdpReceiveResult received;
                try
                {
                    received = await udpClient.ReceiveAsync(cancellationToken);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation leaves the loop quietly, so the error handler is not run and
                    // _ethernetListenerCts is left as it is.
                    break;
                }

                // Payloads are decoded as ASCII and stamped with the local receive time; packets
                // that fail to parse are dropped without any status change.
                if (!EthernetPublishParser.TryParse(Encoding.ASCII.GetString(received.Buffer), DateTimeOffset.UtcNow, out var record))
                {
                    continue;
                }

                // Awaiting the dispatch applies packets one at a time in arrival order, and
                // overwriteEditorFields: false keeps whatever the user is editing.
                await Dispatcher.UIThread.InvokeAsync(() =>
                {
                    SetEthernetRefreshStatus(record, EthernetRefreshStatus.Synced);
                    UpsertEthernetModuleRecord(record, false);
                    RefreshEthernetInventoryList(overwriteEditorFields: false);
                    EthernetListenerStatusText.Text = $"Last packet: {record.DisplayName} ({record.MacAddress}) from {record.IpAddress} at {record.LastSeenUtc:HH:mm:ss} UTC";
                    UpdateContextTransportStatus();
                });
            }
        }
        catch (SocketException ex)
        {
            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                EthernetListenerStatusText.Text = $"Listener error: {ex.Message}";
                // Clearing the token source marks the listener as stopped before the status and
                // empty-state UI are refreshed.
                _ethernetListenerCts = null;
                UpdateContextTransportStatus();
                UpdateEthernetInventoryEmptyStateUi();
            });
        }
    }

    private async Task<string?> ValidateMessageBoardTextAsync(string dialogTitle)
    {
        var text = MsgBoardMessageText.Text ?? string.Empty;
        // Null text is checked as empty. On success the text is returned unchanged; null tells the
        // caller to stop after the error dialog has been shown.
        if (MbkbTextRules.TryValidate(text, out var validationError))
        {
            return text;
        }

        await ShowInfoAsync(dialogTitle, validationError);
        return null;
    }
}
