using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Platform.Storage;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using GaldeRix.Core.Contracts;
using GaldeRix.Core.Models;
using GaldeRix.Infrastructure.Devices;

namespace GaldeRix.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Possible outcomes of refreshing one Ethernet clock, kept apart so that a clock that is
    /// offline, one that gave no reply and one whose refresh failed can be reported differently.
    /// </summary>
    private enum EthernetRefreshStatus
    {
        Synced,
        Offline,
        NoResponse,
        Failed
    }

    private readonly AppViewModel _viewModel = new();
    private readonly INetworkDiscoveryService _discoveryService = new NetworkDiscoveryService();
    private readonly IClockCommandService _commandService = new ClockCommandService();
    private readonly IDeviceConnectionService _deviceConnectionService = new DeviceConnectionService();
    private readonly IClockConfigurationService _clockConfigurationService = new ClockConfigurationService();
    private readonly TimeModeAdvisor _timeModeAdvisor = new();
    private readonly IClockControlFactory _controlFactory = new ClockControlFactory();
    private readonly IProtocolOptionsResolver _protocolOptionsResolver = new ProtocolOptionsResolver();
    private readonly IDeviceDiscoveryOrchestrator _deviceDiscoveryOrchestrator = new DeviceDiscoveryOrchestrator();
    private readonly IUpdateCheckService _updateCheckService = new UpdateCheckService();
    private readonly IUpdateDownloadService _updateDownloadService = new UpdateDownloadService();
    private readonly IRealDeviceApplyService _realDeviceApplyService = new RealDeviceApplyService();
    private readonly IReachabilityService _reachabilityService = new ReachabilityService();
    private readonly DispatcherTimer _renderTimer;
    private readonly DispatcherTimer _ntpRefreshQueueTimer;
    private readonly DispatcherTimer _autoReadbackTimer;
    private readonly DispatcherTimer _deviceStatusTimer;
    private readonly DispatcherTimer _discoveryDebounceTimer;
    private DispatcherTimer? _middayReadbackTimer;
    private DispatcherTimer? _clockSnapshotTimer;
    private bool _requestOpenConfigurationAfterWindowShow;
    private TimeOption _timeOption = TimeOption.SystemClock;
    private LocaleCode _locale = LocaleCode.Ita;
    private EndpointProfile _selected = BuiltInEndpointProfiles.Sosia219L;
    private readonly ObservableCollection<CodeRow> _codeRows = new();
    private readonly ObservableCollection<ClockListItem> _clocks = new();
    private readonly ObservableCollection<ConfigListItem> _configs = new();
    private readonly ObservableCollection<DeviceTileItem> _deviceTiles = new();
    private readonly List<EndpointProfile> _profiles = new();
    private readonly List<DiscoveredClockGroup> _discoveredGroups = new();
    private readonly List<string> _persistentIpAddresses = new();
    /// <summary>
    /// Keys are compared ignoring case, so keys differing only in letter case refer to the same
    /// clock.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset?> _clockNtpTargets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _ntpVerificationQueuedAtByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, DateTimeOffset> _ntpVerificationPendingSinceByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, int> _ntpVerificationAttemptCountByKey = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConfigurationStore _configurationStore = new();
    private readonly UpdateInstallStateStore _updateInstallStateStore = new();
    private readonly AppPreferencesStore _appPreferencesStore = new();
    private readonly IntegratedWebServerManager _integratedWebServerManager = new();
    private readonly string _manualClocksFilePath;
    private readonly string _lastConfigurationFilePath;
    private readonly string _statusMessage;
    private DiscoverySnapshot? _latestDiscoverySnapshot;
    private string? _selectedClockKey;
    private string? _selectedConfigName;
    private bool _isUpdatingPanels;
    private AppPreferences _appPreferences;
    private bool _isDemoMode;
    private bool _isRefreshingClocks;
    private bool _hasRunStartupSystemClockHealthCheck;
    private string? _updateVersion;
    private string? _updateReleaseUrl;
    private long _updateDownloadBytesReceived;
    private long _updateDownloadBytesTotal;
    private bool _isDownloadingUpdate;
    private bool _hasQueuedDiscoveryRefresh;
    private bool _hasStartedInitialDiscoveryLoad;
    private bool _isInitialDiscoveryLoaded;
    private int _initialDiscoveryRetryCount;
    private const int MaxInitialDiscoveryRetries = 3;
    private DateTimeOffset? _lastUpdateCheckLocalDate;
    private static readonly TimeSpan NtpVerificationTimeout = TimeSpan.FromSeconds(90);
    private static readonly TimeSpan AutomaticDiscoveryRefreshInterval = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan DeviceRowRebuildInterval = TimeSpan.FromSeconds(6);
    private static readonly TimeSpan EthernetTileActualRefreshTtl = TimeSpan.FromMinutes(10);
    private static readonly TimeSpan ManualIpMetadataRefreshTtl = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan HardwareModelMetadataRefreshTtl = TimeSpan.FromHours(6);
    private static readonly TimeSpan FailedAttemptMetadataCooldown = TimeSpan.FromSeconds(25);
    private static readonly TimeSpan StatusTimerInterval = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan RenderTimerInterval = TimeSpan.FromMilliseconds(350);
    private static readonly TimeSpan MaxClockSnapshotCacheAge = TimeSpan.FromHours(24);

    public MainWindow()
    {
        // These readonly fields can only be assigned in the constructor, so their values are fixed
        // for the window's lifetime.
        _statusMessage = ResolveStartupStatusMessage();
        _manualClocksFilePath = GetManualClocksFilePath();
        _lastConfigurationFilePath = GetLastConfigurationFilePath();
        _appPreferences = _appPreferencesStore.Load();
        // Preferences must be loaded before this call, because the configuration store takes its
        // storage path from them.
        _configurationStore.SetStoragePath(_appPreferences.ConfigurationStoragePath);
        Title = AppBranding.WindowTitle;
        // Min and max match the size and resizing is off, so the window always stays 1366 by 768.
        Width = 1366;
        Height = 768;
        MinWidth = 1366;
        MinHeight = 768;
        MaxWidth = 1366;
        MaxHeight = 768;
        CanResize = false;
        // The handler is attached before the window is shown, so the first Opened event is not
        // missed.
        Opened += OnWindowOpened;
        DataContext = _viewModel;
        // Named controls such as ClockList do not exist until this runs, so every access to them
        // must come after it.
        InitializeComponent();
        ClockList.ItemsSource = _clocks;
        ConfigList.ItemsSource = _configs;
        DeviceTilesList.ItemsSource = _deviceTiles;
        // The timers are only created here; none of them ticks until it is started.
        _renderTimer = new DispatcherTimer { Interval = RenderTimerInterval };
        _renderTimer.Tick += (_, _) => RenderClockDetails();
        _ntpRefreshQueueTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _ntpRefreshQueueTimer.Tick += async (_, _) => await RefreshNextNtpVerificationTargetAsync();
        _autoReadbackTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(2) };
        _autoReadbackTimer.Tick += async (_, _) => await RefreshSelectedClockStatusAsync(backgroundRefresh: true, allowDuringBackgroundOperation: false);
        _deviceStatusTimer = new DispatcherTimer { Interval = StatusTimerInterval };
        _deviceStatusTimer.Tick += async (_, _) => await RefreshOnlineDeviceIndicatorsAsync();
        _discoveryDebounceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
        // Debounce: the tick stops its own timer before refreshing, so a burst of requests leads
        // to one RefreshClocksAsync call. Restarting the timer within 350 ms pushes the refresh
        // back.
        _discoveryDebounceTimer.Tick += async (_, _) =>
        {
            _discoveryDebounceTimer.Stop();
            await RefreshClocksAsync();
        };
        // Set before UpdateLocalizedUi runs below, so the first localized pass sees the saved
        // translation preference.
        _viewModel.SelectedClockDetails.IsTranslationEnabled = _appPreferences.TranslationEnabled;
        ApplyWindowPreferences();
        UpdateClockControls();
        UpdateControlStates();
        UpdateManualIpPanelVisibility();
        // Both boxes share one handler, so a change in either one re-evaluates the same manual IP
        // state.
        ClockIpBox.PropertyChanged += ManualIpBox_PropertyChanged;
        ManualDeviceFilterBox.PropertyChanged += ManualIpBox_PropertyChanged;
        UpdateLocalizedUi();
        UpdateDashboardActionPresence();
    }

    /// <summary>
    /// Row template for preset lists. Binding paths are strings resolved against each item at
    /// runtime, so renaming a bound property makes the binding silently show nothing.
    /// </summary>
    private static Control BuildPresetListRowTemplate()
    {
        var row = new Border();
        row.Bind(Layoutable.MinHeightProperty, new Binding("PresetListRowMinHeight"));

        var label = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center
        };
        label.Bind(TextBlock.TextProperty, new Binding("ListLabel"));
        row.Child = label;

        return row;
    }

    /// <summary>
    /// Row template for selectable devices. It has four columns: a checkbox, a status badge, a
    /// summary that takes the remaining width, and a "Checked" badge.
    /// </summary>
    private static Control BuildSelectableDeviceRowTemplate()
    {
        var row = new Border
        {
            BorderThickness = new Thickness(0, 0, 0, 1),
            CornerRadius = new CornerRadius(0),
            Padding = new Thickness(10, 6, 10, 6),
            Margin = new Thickness(0)
        };
        row.Bind(Border.BackgroundProperty, new Binding("CardBackground"));
        row.Bind(Border.BorderBrushProperty, new Binding("CardBorderBrush"));

        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto"),
            VerticalAlignment = VerticalAlignment.Center
        };
        row.Child = grid;

        var selectBox = new CheckBox
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 10, 0)
        };
        // IsChecked binds two-way by default in Avalonia, so ticking the box writes back to the
        // item's IsSelected.
        selectBox.Bind(CheckBox.IsCheckedProperty, new Binding("IsSelected"));
        grid.Children.Add(selectBox);

        var statusBadge = new Border
        {
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            VerticalAlignment = VerticalAlignment.Center
        };
        statusBadge.Bind(Border.BackgroundProperty, new Binding("StatusBadgeBackground"));
        // The checkbox takes column 0 by default, so only the later cells set a column.
        Grid.SetColumn(statusBadge, 1);
        grid.Children.Add(statusBadge);

        var statusText = new TextBlock
        {
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };
        statusText.Bind(TextBlock.TextProperty, new Binding("StatusLabel"));
        statusText.Bind(TextBlock.ForegroundProperty, new Binding("StatusBadgeForeground"));
        statusBadge.Child = statusText;

        var summaryText = new TextBlock
        {
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF0F2942)),
            TextWrapping = TextWrapping.Wrap
        };
        summaryText.Bind(TextBlock.TextProperty, new Binding("SummaryLine"));
        Grid.SetColumn(summaryText, 2);
        grid.Children.Add(summaryText);

        var checkedBadge = new Border
        {
            Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF1474B4)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(8, 2, 8, 2),
            Margin = new Thickness(10, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        // Bound to the same IsSelected as the checkbox, so the badge appears and disappears
        // together with the tick.
        checkedBadge.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        Grid.SetColumn(checkedBadge, 3);
        grid.Children.Add(checkedBadge);

        checkedBadge.Child = new TextBlock
        {
            Text = "Checked",
            Foreground = new ImmutableSolidColorBrush(Colors.White),
            FontWeight = FontWeight.SemiBold,
            FontSize = 11
        };

        return row;
    }
}
