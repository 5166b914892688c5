using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace AprsSimple.Models;

/// <summary>
/// A callsign on the watch list: its alert settings, last known position and alert state. The
/// values shown in its list row raise PropertyChanged.
/// </summary>
public class WatchedStation : INotifyPropertyChanged
{
    private string? _tag;
    private bool _isEnabled = true;
    private double? _distanceKm;
    private string? _cardinalDirection;
    private bool _isSpeaking;
    private bool _hasUnreadMessage;

    public event PropertyChangedEventHandler? PropertyChanged;

    public string Callsign { get; set; } = string.Empty;
    public string? Tag { get => _tag; set => Set(ref _tag, value); }
    public bool IsEnabled { get => _isEnabled; set => Set(ref _isEnabled, value); }

    // Close zone: MaxDistanceKm; far zone: MinDistanceKm. Null means not set.
    public double? MinDistanceKm { get; set; }
    public double? MaxDistanceKm { get; set; }
    public string? CustomVoice { get; set; }
    public StationAlertType AlertType { get; set; } = StationAlertType.Off;
    public int ToneHz { get; set; } = 880;
    public StationAlertType FarAlertType { get; set; } = StationAlertType.ToneVoice;
    public string? FarVoice { get; set; }
    public int FarToneHz { get; set; } = 1400;
    public bool? DistanceVolumeOverride { get; set; }

    public bool IsSpeaking { get => _isSpeaking; set => Set(ref _isSpeaking, value); }
    public bool HasUnreadMessage { get => _hasUnreadMessage; set => Set(ref _hasUnreadMessage, value); }

    public double? Latitude { get; set; }
    public double? Longitude { get; set; }
    public bool HasPosition => Latitude.HasValue && Longitude.HasValue;
    public DateTime? LastHeardUtc { get; set; }
    public string? LastComment { get; set; }

    public double? DistanceKm { get => _distanceKm; set => Set(ref _distanceKm, value); }
    public double? BearingDeg { get; set; }
    public string? CardinalDirection { get => _cardinalDirection; set => Set(ref _cardinalDirection, value); }

    public bool WasInRange { get; set; }
    public bool WasInFarRange { get; set; }
    public DateTime? LastSpokenUtc { get; set; }
    public DateTime? LastFarSpokenUtc { get; set; }
    public double? LastVolumeDistanceKm { get; set; }

    /// <summary>
    /// How long ago the station was last heard, e.g. "45s ago", "12m ago" or "3h ago"; empty when
    /// it has not been heard.
    /// </summary>
    public string LastHeardText
    {
        get
        {
            if (LastHeardUtc is not { } heard) return string.Empty;
            var ago = DateTime.UtcNow - heard;
            if (ago.TotalMinutes < 1) return $"{Math.Max(0, (int)ago.TotalSeconds)}s ago";
            if (ago.TotalHours < 1) return $"{(int)ago.TotalMinutes}m ago";
            return $"{(int)ago.TotalHours}h ago";
        }
    }

    public void RefreshLastHeard() => OnPropertyChanged(nameof(LastHeardText));

    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (Equals(field, value)) return;
        field = value;
        OnPropertyChanged(name);
    }

    private void OnPropertyChanged(string? name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
