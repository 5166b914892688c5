/*
 * Edits one watched station's alert options in a modal dialog: a tag, a distance-volume override,
 * and close and far zones that each have a range, an alert type, a tone frequency and a voice. The
 * constructor copies the station's values into the controls. SaveButton writes them back and sets
 * DialogResult to true, while Cancel leaves the station untouched. The Test buttons play the
 * chosen zone's tone or spoken sample through VoiceAlertService, or both, without saving anything.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using AprsSimple.Models;
using AprsSimple.Services;

namespace AprsSimple;

public partial class StationOptionsWindow : Window
{
    /// <summary>
    /// An extra first entry in the voice list meaning no per-station voice; it becomes null both on
    /// save and in tests.
    /// </summary>
    private const string GlobalVoiceLabel = "(Use Global Default)";

    private readonly WatchedStation _station;
    private readonly VoiceAlertService _voiceService;

    public StationOptionsWindow(WatchedStation station, VoiceAlertService voiceService)
    {
        InitializeComponent();

        _station = station;
        _voiceService = voiceService;

        Title = $"Options — {station.Callsign}";
        HeaderText.Text = station.Callsign;
        
        TagTextBox.Text = station.Tag ?? string.Empty;
        // Index 0 means no override (null), 1 means true and 2 means false; SaveButton maps the
        // indexes back the same way.
        DistVolComboBox.SelectedIndex = station.DistanceVolumeOverride.HasValue
            ? station.DistanceVolumeOverride.Value ? 1 : 2
            : 0;
        
        var voiceList = new List<string> { GlobalVoiceLabel };
        voiceList.AddRange(_voiceService.GetInstalledVoices());

        // Close zone
        MaxRangeTextBox.Text = station.MaxDistanceKm?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        // Combo indexes are cast directly to StationAlertType values, so the item order must match
        // the enum order.
        AlertTypeComboBox.SelectedIndex = (int)station.AlertType;
        ToneHzTextBox.Text = station.ToneHz.ToString(CultureInfo.InvariantCulture);
        VoiceComboBox.ItemsSource = voiceList;
        // A saved voice that is no longer installed is shown as the global default, and saving
        // then clears it.
        VoiceComboBox.SelectedItem = !string.IsNullOrWhiteSpace(station.CustomVoice) && voiceList.Contains(station.CustomVoice)
            ? station.CustomVoice
            : GlobalVoiceLabel;

        // Far zone
        MinRangeTextBox.Text = station.MinDistanceKm?.ToString(CultureInfo.InvariantCulture) ?? string.Empty;
        FarAlertTypeComboBox.SelectedIndex = (int)station.FarAlertType;
        FarToneHzTextBox.Text = station.FarToneHz.ToString(CultureInfo.InvariantCulture);
        FarVoiceComboBox.ItemsSource = voiceList;
        FarVoiceComboBox.SelectedItem = !string.IsNullOrWhiteSpace(station.FarVoice) && voiceList.Contains(station.FarVoice)
            ? station.FarVoice
            : GlobalVoiceLabel;
    }

    private async void TestCloseButton_Click(object sender, RoutedEventArgs e)
    {
        await TestZoneAsync(AlertTypeComboBox, VoiceComboBox, ToneHzTextBox);
    }

    private async void TestFarButton_Click(object sender, RoutedEventArgs e)
    {
        await TestZoneAsync(FarAlertTypeComboBox, FarVoiceComboBox, FarToneHzTextBox);
    }

    private async Task TestZoneAsync(System.Windows.Controls.ComboBox modeBox, System.Windows.Controls.ComboBox voiceBox, System.Windows.Controls.TextBox toneBox)
    {
        // With no selection the mode counts as Off, so nothing plays.
        var mode = modeBox.SelectedIndex >= 0 ? (StationAlertType)modeBox.SelectedIndex : StationAlertType.Off;
        if (mode == StationAlertType.Off) return;

        // Unparsable input falls back to 880 Hz, and values are clamped to 200–3000 Hz, so an
        // entry of 50 plays at 200.
        int hz = int.TryParse(toneBox.Text.Trim(), out int parsed)
            ? Math.Clamp(parsed, 200, 3000)
            : 880;

        string? voice = voiceBox.SelectedItem?.ToString();
        if (voice == GlobalVoiceLabel) voice = null;

        // The tone plays for Tone and ToneVoice and is awaited before any speech starts; speech
        // runs for every mode except Off and Tone.
        if (mode is StationAlertType.Tone or StationAlertType.ToneVoice)
        {
            await _voiceService.PlayToneAsync(hz, durationMs: 260, volumePercent: 100);
        }

        if (mode != StationAlertType.Tone)
        {
            // The sample announcement uses a fixed distance of 2.4 and bearing N, together with
            // the tag as currently typed and not yet saved.
            _voiceService.SpeakProximity(
                _station.Callsign,
                2.4,
                "N",
                voice: voice,
                tag: TagTextBox.Text,
                volumePercent: 100);
        }
    }

    private void ResetButton_Click(object sender, RoutedEventArgs e)
    {
        TagTextBox.Text = string.Empty;
        DistVolComboBox.SelectedIndex = 0;
        
        MaxRangeTextBox.Text = string.Empty;
        AlertTypeComboBox.SelectedIndex = (int)StationAlertType.Off;
        VoiceComboBox.SelectedItem = GlobalVoiceLabel;
        ToneHzTextBox.Text = "880";

        MinRangeTextBox.Text = string.Empty;
        // Reset gives the far zone ToneVoice at 1400 Hz, while the close zone is set to Off at 880
        // Hz.
        FarAlertTypeComboBox.SelectedIndex = (int)StationAlertType.ToneVoice;
        FarVoiceComboBox.SelectedItem = GlobalVoiceLabel;
        FarToneHzTextBox.Text = "1400";
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        _station.Tag = TagTextBox.Text;
        _station.DistanceVolumeOverride = DistVolComboBox.SelectedIndex switch
        {
            1 => true,
            2 => false,
            _ => null
        };
        
        // Close zone
        string maxRaw = MaxRangeTextBox.Text.Trim();
        // An empty range clears the limit; an unparsable or non-positive value leaves the previous
        // limit unchanged.
        if (string.IsNullOrEmpty(maxRaw))
        {
            _station.MaxDistanceKm = null;
        }
        else if (double.TryParse(maxRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double maxKm) && maxKm > 0)
        {
            _station.MaxDistanceKm = maxKm;
        }

        _station.AlertType = AlertTypeComboBox.SelectedIndex >= 0 ? (StationAlertType)AlertTypeComboBox.SelectedIndex : StationAlertType.Off;
        string? selectedVoice = VoiceComboBox.SelectedItem?.ToString();
        _station.CustomVoice = selectedVoice == GlobalVoiceLabel ? null : selectedVoice;

        // The tone is stored unclamped when it parses; when it does not, the old value stays.
        if (int.TryParse(ToneHzTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int hz))
        {
            _station.ToneHz = hz;
        }

        // Far zone
        string minRaw = MinRangeTextBox.Text.Trim();
        if (string.IsNullOrEmpty(minRaw))
        {
            _station.MinDistanceKm = null;
        }
        else if (double.TryParse(minRaw, NumberStyles.Float, CultureInfo.InvariantCulture, out double minKm) && minKm >= 0)
        {
            _station.MinDistanceKm = minKm;
        }

        // With no selection the far zone falls back to ToneVoice rather than Off.
        _station.FarAlertType = FarAlertTypeComboBox.SelectedIndex >= 0 ? (StationAlertType)FarAlertTypeComboBox.SelectedIndex : StationAlertType.ToneVoice;
        string? farVoice = FarVoiceComboBox.SelectedItem?.ToString();
        _station.FarVoice = farVoice == GlobalVoiceLabel ? null : farVoice;

        if (int.TryParse(FarToneHzTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int farHz))
        {
            _station.FarToneHz = farHz;
        }

        DialogResult = true;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
