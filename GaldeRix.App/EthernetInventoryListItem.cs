/*
 * Holds one Ethernet module record with its display text, hex color strings and selection flag for
 * data binding. Each property setter goes through the shared SetField helper, which stores the
 * value and raises PropertyChanged only when it differs from the current one.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using GaldeRix.Core.Models;

namespace GaldeRix.App;

public sealed class EthernetInventoryListItem : INotifyPropertyChanged
{
    /// <summary>
    /// Starts as a new record so Record is never null before a caller assigns one.
    /// </summary>
    private EthernetModuleRecord _record = new();
    private string _macAddress = string.Empty;
    private string _displayName = string.Empty;
    private string _siteLabelDisplay = string.Empty;
    private string _summaryLine = string.Empty;
    private string _detailLine = string.Empty;
    private string _statusLabel = string.Empty;
    /// <summary>
    /// Badge and card colors start as fixed hex strings until a caller replaces them.
    /// </summary>
    private string _statusBadgeBackground = "#E5E7EB";
    private string _statusBadgeForeground = "#334155";
    private string _cardBackground = "#FFFFFF";
    private string _cardBorderBrush = "#C5D0DC";
    private bool _isSelected;

    public EthernetModuleRecord Record
    {
        get => _record;
        set => SetField(ref _record, value);
    }

    public string MacAddress
    {
        get => _macAddress;
        set => SetField(ref _macAddress, value);
    }

    public string DisplayName
    {
        get => _displayName;
        set => SetField(ref _displayName, value);
    }

    public string SiteLabelDisplay
    {
        get => _siteLabelDisplay;
        set => SetField(ref _siteLabelDisplay, value);
    }

    public string SummaryLine
    {
        get => _summaryLine;
        set => SetField(ref _summaryLine, value);
    }

    public string DetailLine
    {
        get => _detailLine;
        set => SetField(ref _detailLine, value);
    }

    public string StatusLabel
    {
        get => _statusLabel;
        set => SetField(ref _statusLabel, value);
    }

    public string StatusBadgeBackground
    {
        get => _statusBadgeBackground;
        set => SetField(ref _statusBadgeBackground, value);
    }

    public string StatusBadgeForeground
    {
        get => _statusBadgeForeground;
        set => SetField(ref _statusBadgeForeground, value);
    }

    public string CardBackground
    {
        get => _cardBackground;
        set => SetField(ref _cardBackground, value);
    }

    public string CardBorderBrush
    {
        get => _cardBorderBrush;
        set => SetField(ref _cardBorderBrush, value);
    }

    public bool IsSelected
    {
        get => _isSelected;
        set => SetField(ref _isSelected, value);
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// EqualityComparer compares strings by value, so assigning an equal string raises no event.
    /// CallerMemberName supplies the calling property's name, for example "DisplayName".
    /// </summary>
    private void SetField<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
        {
            return;
        }

        field = value;
        // Raised after the field is written, so handlers that read the property see the new value.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}
