/*
 * Holds shared read-only lists and time spans for the window, and handles a value change in an
 * Ethernet editor field. The handler does nothing while _isUpdatingEthernetEditors is set.
 * Otherwise it marks the editor dirty and then refreshes the selected module's view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using System.Buffers.Binary;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Linq;
using GaldeRix.Core.Models;
using GaldeRix.Infrastructure.Transport;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The two ages are two and ten minutes, so this one is the shorter of the pair.
    /// </summary>
    private static readonly TimeSpan EthernetStaleWarnAge = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan EthernetOfflineAge = TimeSpan.FromMinutes(10);
    private static readonly string[] EthernetInventorySortModes = ["sync", "mac", "ip"];
    private static readonly string[] MessageBoardPresentationLabels =
    [
        "Left justify",
        "Right justify",
        "Center",
        "Slow crawl from right (1 char/s)",
        "Medium crawl from right (2 char/s)",
        "Fast crawl from right (4 char/s)"
    ];
    /// <summary>
    /// Built once during type initialisation, so every use shares this single instance.
    /// </summary>
    private static readonly PresetEntry PresetDropdownSearchSpacer = CreatePresetDropdownSearchSpacer();
    private static readonly string[] EthernetTransferTargets =
    [
        InventoryJsonTarget,
        InventoryCsvTarget
    ];
    private void EthernetEditorField_ValueChanged()
    {
        // While this flag is set, a change is ignored: nothing is marked dirty and no refresh
        // runs.
        if (_isUpdatingEthernetEditors)
        {
            return;
        }

        MarkEthernetEditorDirty();
        // Passes overwriteEditorFields: false, so each field edit only refreshes the module view;
        // the dirty mark above is what records the change.
        UpdateSelectedEthernetModuleUi(overwriteEditorFields: false);
    }
}
