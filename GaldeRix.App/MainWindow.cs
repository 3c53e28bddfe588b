/*
 * Sets up the main window of a clock-control program and holds the state that its partial parts
 * share. The constructor puts most data files beside the settings file, builds the controls, fills
 * the form with defaults and records them as the unchanged baseline, wires events, and restores
 * the last COM port before saved settings load. That load is not awaited, so the window can show
 * its defaults first. Lookups keyed by MAC strings or group letters ignore case, and the transport
 * in use follows the transport combo box's selected index.
 */
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media;
using Avalonia.Platform;
using Avalonia.Threading;
using GaldeRix.Core.Models;
using GaldeRix.Core.Services;
using GaldeRix.Infrastructure.Settings;
using GaldeRix.Infrastructure.Transport;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    private readonly JsonSettingsStore _settingsStore = new();
    private readonly PresetFileStore _presetFileStore = new();
    private readonly SerialClockTransport _serialTransport = new();
    /// <summary>
    /// Ticks once a second; it is started as the constructor's last step.
    /// </summary>
    private readonly DispatcherTimer _zuluTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly DispatcherTimer _autoSendTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    private SetupTemplatesDocument _setupTemplates = new();
    private EthernetConfigProfilesDocument _ethernetProfiles = new();
    private readonly ObservableCollection<string> _msgBoardRecent = new();
    private readonly ObservableCollection<EthernetInventoryListItem> _ethernetInventoryItems = new();
    private readonly EthernetInventoryRegistry _ethernetInventory = new();
    /// <summary>
    /// Module HTTP requests are cancelled after 4 seconds.
    /// </summary>
    private readonly HttpClient _ethernetHttpClient = new() { Timeout = TimeSpan.FromSeconds(4) };
    private List<EthernetModuleRecord> _ethernetInventorySnapshot = new();
    /// <summary>
    /// Keys are MAC strings compared without regard to case, so "aa:bb" and "AA:BB" hit the same
    /// entry.
    /// </summary>
    private readonly Dictionary<string, EthernetModuleMetadata> _ethernetMetadata = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// This and the next two collections use the same case-insensitive key matching as
    /// _ethernetMetadata.
    /// </summary>
    private readonly Dictionary<string, EthernetInventoryListItem> _ethernetInventoryItemCache = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EthernetRefreshStatus> _ethernetRefreshStatusByMac = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _stickySelectedEthernetMacs = new(StringComparer.OrdinalIgnoreCase);
    private string _ethernetEditorContextMac = string.Empty;
    private string _ethernetFormSourceDescription = "Check one device to load its current module configuration into the form, or load a saved profile.";

    /// <summary>
    /// Group letters ignore case, so a lookup of "a" finds group "A"; InitializeForm reads group
    /// "A" by that key.
    /// </summary>
    private readonly Dictionary<string, GroupConfig> _groups = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<PresetEntry> _presetOptions = new();
    private readonly ObservableCollection<PresetEntry> _filteredPresetOptions = new();
    private GroupConfig _savedState = new();
    private List<int> _selectedClocks = new();
    private List<TransmissionTarget> _sendTargets = new();
    private int _sendCursor = -1;
    /// <summary>
    /// Starts at DateTime.MinValue, which is earlier than any real UTC time.
    /// </summary>
    private DateTime _statusHoldUntilUtc = DateTime.MinValue;
    private string _currentGroupLetter = "A";
    private string _persistedPcEthernetWriteToken = string.Empty;
    /// <summary>
    /// This also starts earlier than any real UTC time.
    /// </summary>
    private DateTime _noSerialTargetsHintUtc = DateTime.MinValue;
    /// <summary>
    /// Keys ignore case.
    /// </summary>
    private readonly Dictionary<string, byte> _pendingIrcByTarget = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, EthernetClockInventoryEntry> _ethernetInventoryCatalog = new(StringComparer.OrdinalIgnoreCase);
    private readonly string _settingsFilePath;
    private readonly string _lastComPortFilePath;
    private readonly string _setupTemplatesPath;
    private readonly string _ethernetProfilesPath;
    private readonly string _ethernetInventoryPath;
    private readonly string _presetFilePath;
    private readonly string _messageBoardListPath;
    private string? _activeComPort;
    private string? _pendingComPort;
    private int _mainTabIndex;
    private CancellationTokenSource? _ethernetListenerCts;
    private TransmissionTarget? _lastDisplayedTarget;
    private bool _isApplyingSettings;
    private bool _ethernetEditorDirty;
    private bool _inMfgMode;
    private bool _isRefreshingEthernetInventory;
    private bool _isSwitchingGroup;
    private bool _isUpdatingEthernetEditors;
    private bool _isUpdatingPresetSelector;
    private bool _lastBrightnessOnlyChecked;
    private bool _msgBoardListDirty;
    private bool _savedBrightnessOnly;
    private bool _sendingNow;
    private bool _suppressBrightnessOnlyTransitionEffects;
    private bool _suppressComPortSelectionEvents;
    private bool _suppressEthernetTokenGuard;
    private bool _suppressMsgBoardRecentSync;
    private bool _suppressPresetSearchRefresh;

    private const string AppDataFolderName = "WELDAVIKGaldeRix.2";
    private const string DefaultBrightnessPercent = "25";
    private const int MessageBoardMaxRecentLines = 20;
    private const string MfgSuffix = " Manufacturing Mode";
    private const int SendNowBurstInterPacketGapMs = 100;
    private const int EthernetRemoteActionGapMs = 100;
    private const string EthernetWriteTokenAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    private const string EthernetWriteTokenHeaderName = "X-Write-Token";
    private const string EthernetHighImpactApprovalPhrase = "APPROVE";
    private const string EthernetTokenClearApprovalPhrase = "CLEAR TOKEN";
    private const string InstructionsUrl = "https://example.com/instructions";
    private const string WarrantyUrl = "https://example.com/warranty";
    private const string EulaUrl = "https://example.com/eula";

    public MainWindow()
    {
        _settingsFilePath = BuildSettingsFilePath();
        // Every path below except the preset file shares the settings file's folder; the ! relies
        // on that path having a directory part.
        _lastComPortFilePath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_settingsFilePath)!, "last-com-port.txt");
        _setupTemplatesPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_settingsFilePath)!, "setup-templates.json");
        _ethernetProfilesPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_settingsFilePath)!, "ethernet-config-profiles.json");
        _ethernetInventoryPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_settingsFilePath)!, "clock-inventory.json");
        _presetFilePath = BuildPresetFilePath();
        _messageBoardListPath = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(_settingsFilePath)!, "WELDAVIKMsgBoard-MsgList.txt");
        // This must come before InitializeForm, which reads the named controls that
        // InitializeComponent creates.
        InitializeComponent();
        InitializeForm();
        WireEvents();
        // Runs before settings load so the port list can show the last used port straight away.
        BootstrapComPortFromSettings();
        // The returned task is not awaited, so the constructor returns and the timer starts before
        // saved settings are applied.
        _ = LoadSettingsAsync();
        _zuluTimer.Start();
    }

    /// <summary>
    /// Sets both the pending and the active port to the stored name, which may be null, before the
    /// port list is refreshed.
    /// </summary>
    private void BootstrapComPortFromSettings()
    {
        _pendingComPort = LoadPersistedComPortName();
        _activeComPort = _pendingComPort;
        RefreshPorts();
    }

    /// <summary>
    /// The plain text file wins over the settings file, and an empty or whitespace-only file falls
    /// through to the settings value. Returns null when neither can be read.
    /// </summary>
    private string? LoadPersistedComPortName()
    {
        // Any exception from the existence check or the read is swallowed, and the settings file
        // is tried next.
        try
        {
            if (System.IO.File.Exists(_lastComPortFilePath))
            {
                // The content is trimmed, so a trailing newline or spaces do not become part of
                // the port name.
                var t = System.IO.File.ReadAllText(_lastComPortFilePath).Trim();
                if (!string.IsNullOrWhiteSpace(t))
                    return t;
            }
        }
        catch
        {
            // ignored
        }

        try
        {
            var settings = _settingsStore.LoadSync(_settingsFilePath, new AppSettings());
            // Trim gives an empty string, not null, for a whitespace-only LastComPort, unlike the
            // text-file branch, which skips such a value.
            return settings.LastComPort?.Trim();
        }
        catch
        {
            // Any failure while loading settings gives null, leaving no remembered port.
            return null;
        }
    }

    private void SavePersistedComPortName(string port)
    {
        // Throws on a null port; the name is trimmed first, so " COM3 " is kept and saved as
        // "COM3".
        var trimmed = port.Trim();
        // Both fields take the new name even if the file write below fails, so this session still
        // uses it.
        _activeComPort = trimmed;
        _pendingComPort = trimmed;
        try
        {
            var dir = System.IO.Path.GetDirectoryName(_lastComPortFilePath);
            // The folder is created if it is missing; a null or empty directory part skips
            // creation.
            if (!string.IsNullOrWhiteSpace(dir))
                System.IO.Directory.CreateDirectory(dir);

            // A failed write leaves the file's previous content in place, and
            // LoadPersistedComPortName reads that content on the next start.
            System.IO.File.WriteAllText(_lastComPortFilePath, trimmed);
        }
        catch
        {
            // ignored
        }
    }

    /// <summary>
    /// Fills the choice lists and item templates, sets every field to its default, then captures
    /// those defaults as the baseline before the selected clocks and the Ethernet, message board
    /// and tools parts are set up and the first main tab is shown.
    /// </summary>
    private void InitializeForm()
    {
        // Builds the 26 letters A to Z; index 0 is "A", matching the initial group letter.
        GroupLetter.ItemsSource = Enumerable.Range(0, 26).Select(i => ((char)('A' + i)).ToString()).ToArray();
        TimeZone.ItemsSource = LegacySelectionCatalog.TimeZoneDisplay;
        Daylight.ItemsSource = LegacySelectionCatalog.DaylightDisplay;
        // The preset and Ethernet inventory lists build one new row control for each item through
        // the methods named here.
        PresetQuickSelect.ItemTemplate = new FuncDataTemplate<PresetEntry>((_, _) => BuildPresetListRowTemplate());
        EthernetInventoryListBox.ItemTemplate = new FuncDataTemplate<EthernetInventoryListItem>((_, _) => BuildSelectableDeviceRowTemplate());
        SetupTemplateCombo.ItemTemplate = DisplayTextItemTemplate;
        // Groups must exist before the lookup of group A's clock numbers below.
        InitializeGroups();

        GroupLetter.SelectedIndex = 0;
        TimeZone.SelectedIndex = 0;
        Daylight.SelectedIndex = 0;
        TextDisplay.Text = string.Empty;
        Duration.Text = "00:00:00";
        UseLocalTimeCheckBox.IsChecked = false;
        BrightnessOnlyCheckBox.IsChecked = false;
        BrightnessPercent.Text = DefaultBrightnessPercent;
        LocationBrightnessPercent.Text = DefaultBrightnessPercent;
        // A missing group A or a null ClockNumbers both leave the field empty.
        GroupClockNumbers.Text = _groups.TryGetValue("A", out var firstGroup) ? firstGroup.ClockNumbers ?? string.Empty : string.Empty;
        UpdateContextTransportStatus();
        // Shows the current UTC time as HH:mm:ss, for example "Zulu: 14:05:09".
        ZuluStatusText.Text = $"Zulu: {DateTime.UtcNow:HH:mm:ss}";
        UpdateBrightnessOnlyUiState();
        // Captures the defaults set above as the unchanged state, so it must come after them.
        SaveAsBaseline();
        RefreshSelectedClockNumbers();
        InitializeEthernetTab();
        InitializeMessageBoardTab();
        UpdateTransportModeUi();
        InitializeInternalToolsUi();
        // The first main tab is shown last, once every tab has been set up.
        SelectMainTab(0);
    }

    private bool IsEthernetTransportSelected()
    {
        // False while the combo box is still null during start-up.
        return TransportModeComboBox?.SelectedIndex == 1;
    }

    private bool IsSerialTransportSelected()
    {
        // Anything other than index 1 counts as serial, including no selection or a combo box that
        // does not exist yet.
        return !IsEthernetTransportSelected();
    }
}
