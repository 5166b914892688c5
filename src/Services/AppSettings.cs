/*
 * Plain settings holders with default values. AppSettings keeps the program-wide options and the
 * watch list as SavedStation entries, and SavedStation keeps one station's alert settings. The
 * list properties start as empty lists, so fresh defaults never hold a null list.
 */
using System.Collections.Generic;
using AprsSimple.Models;

namespace AprsSimple.Services;

/// <summary>
/// Everything the program keeps between runs; SettingsService stores it as JSON.
/// </summary>
public class AppSettings
{
    // "N0CAL-1" with passcode "-1" keeps the client receive-only until real values are set.
    public string MyCallsign { get; set; } = "N0CAL-1";
    public string Passcode { get; set; } = "-1";
    public string GroupChannel { get; set; } = "ODC";
    public double? MyLatitude { get; set; }
    public double? MyLongitude { get; set; }
    public bool UseAutoMyPosition { get; set; }
    public bool AutoConnectOnStart { get; set; }
    public bool AutoSortByDistance { get; set; }
    public bool AlwaysOnTop { get; set; }
    public bool IsMuted { get; set; }

    public bool VoiceEnabled { get; set; } = true;
    public bool SpeakIncomingChat { get; set; } = true;
    public string SelectedVoice { get; set; } = string.Empty;
    public double AlertDistanceKm { get; set; } = 25;
    public int CooldownSeconds { get; set; } = 120;
    public bool DistanceVolumeEnabled { get; set; }
    public int DistanceVolumeMinPercent { get; set; } = 20;
    public double DistanceVolumeHysteresisKm { get; set; } = 0.5;

    public bool BeaconEnabled { get; set; }
    public int BeaconIntervalMinutes { get; set; } = 30;
    /// <summary>
    /// These fill the symbol slots of AprsParser.FormatPositionPacket's output: the table goes
    /// between latitude and longitude, the code after longitude. The defaults give the "/" and "-"
    /// of its example.
    /// </summary>
    public string BeaconSymbolTable { get; set; } = "/";
    public string BeaconSymbolCode { get; set; } = "-";
    public bool BeaconRandomComment { get; set; }
    public List<string> BeaconComments { get; set; } = new();

    public List<string> CannedMessages { get; set; } = new();
    /// <summary>
    /// Only the fields SavedStation has are stored. A WatchedStation's position, distance and alert
    /// state, such as WasInRange and LastSpokenUtc, start empty on each run.
    /// </summary>
    public List<SavedStation> WatchedStations { get; set; } = new();
}

/// <summary>
/// The stored part of a watched station; defaults match WatchedStation's.
/// </summary>
public class SavedStation
{
    public string Callsign { get; set; } = string.Empty;
    public string? Tag { get; set; }
    public bool IsEnabled { get; set; } = true;
    public double? MinDistanceKm { get; set; }
    public double? MaxDistanceKm { get; set; }
    public string? CustomVoice { get; set; }
    /// <summary>
    /// SettingsService's options add no enum converter, so System.Text.Json writes these as
    /// numbers. The StationAlertType order therefore also fixes the stored values.
    /// </summary>
    public StationAlertType AlertType { get; set; } = StationAlertType.Off;
    public int ToneHz { get; set; } = 880;
    public StationAlertType FarAlertType { get; set; } = StationAlertType.ToneVoice;
    public string? FarVoice { get; set; }
    public int FarToneHz { get; set; } = 1400;
    public bool? DistanceVolumeOverride { get; set; }
}
