/*
 * Edits an AppSettings object through a dialog. The constructor copies every setting into the
 * controls, and ApplyToSettings writes the controls back into that same instance. Save, Export and
 * Beacon Now all call ApplyToSettings first. Import leaves _settings untouched: it loads a
 * separate object into ImportedSettings and closes with DialogResult true, just as Save does.
 * Because of this, the caller must check ImportedSettings to tell the two apart. Cancel closes
 * with false, but any values already applied by Export or Beacon Now stay in _settings.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using AprsSimple.Services;

namespace AprsSimple;

public partial class OptionsWindow : Window
{
    private readonly AppSettings _settings;
    private readonly VoiceAlertService _voiceService;
    private readonly AprsBeaconService _beaconService;
    /// <summary>
    /// Stays null unless an import succeeded. Save also returns true, so this is the only sign that
    /// an import happened.
    /// </summary>
    public AppSettings? ImportedSettings { get; private set; }

    /// <summary>
    /// ToString returns Label so the combo box shows the label text rather than the record's
    /// default formatting.
    /// </summary>
    private record SymbolPreset(string Label, string Table, string Code)
    {
        public override string ToString() => Label;
    }

    /// <summary>
    /// The Custom entry has an empty table and code, and it must stay last. The constructor falls
    /// back to Presets[^1], and the selection handler ignores entries with an empty code.
    /// </summary>
    private static readonly SymbolPreset[] Presets = new[]
    {
        new SymbolPreset("/- House (QTH)", "/", "-"),
        new SymbolPreset("/> Car", "/", ">"),
        new SymbolPreset("/[ Person / HT", "/", "["),
        new SymbolPreset("/y House Yagi", "/", "y"),
        new SymbolPreset("/k Truck", "/", "k"),
        new SymbolPreset("/j Jeep", "/", "j"),
        new SymbolPreset("/b Bike", "/", "b"),
        new SymbolPreset("/# Digipeater", "/", "#"),
        new SymbolPreset("/& IGate / Gateway", "/", "&"),
        new SymbolPreset("/r Repeater", "/", "r"),
        new SymbolPreset("\\\\- Alternate / Shack", "\\", "-"),
        new SymbolPreset("\\\\& Diamond / Overlay", "\\", "&"),
        new SymbolPreset("W& WinLink / Overlay", "W", "&"),
        new SymbolPreset("Custom (Table + Code)", "", "")
    };

    public OptionsWindow(AppSettings settings, VoiceAlertService voiceService, AprsBeaconService beaconService)
    {
        InitializeComponent();
        _settings = settings;
        _voiceService = voiceService;
        _beaconService = beaconService;

        MyCallTextBox.Text = settings.MyCallsign;
        PasscodeTextBox.Text = settings.Passcode;
        // A null coordinate shows as an empty box. Otherwise it uses four invariant decimals, so
        // 47.123456 becomes "47.1235".
        MyLatTextBox.Text = settings.MyLatitude?.ToString("F4", CultureInfo.InvariantCulture) ?? string.Empty;
        MyLonTextBox.Text = settings.MyLongitude?.ToString("F4", CultureInfo.InvariantCulture) ?? string.Empty;

        AutoPosCheckBox.IsChecked = settings.UseAutoMyPosition;
        AutoConnectCheckBox.IsChecked = settings.AutoConnectOnStart;
        VoiceEnabledCheckBox.IsChecked = settings.VoiceEnabled;
        SpeakChatCheckBox.IsChecked = settings.SpeakIncomingChat;

        var voices = _voiceService.GetInstalledVoices();
        VoiceComboBox.ItemsSource = voices;

        // The saved voice is used only if it is still installed, otherwise the first voice is
        // chosen. With no voices nothing is selected, and ApplyToSettings then stores an empty
        // string.
        if (!string.IsNullOrWhiteSpace(settings.SelectedVoice) && voices.Contains(settings.SelectedVoice))
            VoiceComboBox.SelectedItem = settings.SelectedVoice;
        else if (voices.Count > 0)
            VoiceComboBox.SelectedIndex = 0;

        DistanceKmTextBox.Text = settings.AlertDistanceKm.ToString(CultureInfo.InvariantCulture);
        CooldownSecTextBox.Text = settings.CooldownSeconds.ToString(CultureInfo.InvariantCulture);

        DistVolEnabledCheckBox.IsChecked = settings.DistanceVolumeEnabled;
        DistVolMinTextBox.Text = settings.DistanceVolumeMinPercent.ToString(CultureInfo.InvariantCulture);
        DistVolHystTextBox.Text = settings.DistanceVolumeHysteresisKm.ToString(CultureInfo.InvariantCulture);
        AutoSortCheckBox.IsChecked = settings.AutoSortByDistance;
        CannedMessagesTextBox.Text = string.Join(Environment.NewLine, settings.CannedMessages);

        BeaconEnabledCheckBox.IsChecked = settings.BeaconEnabled;
        BeaconIntervalTextBox.Text = settings.BeaconIntervalMinutes.ToString(CultureInfo.InvariantCulture);
        BeaconRandomCheckBox.IsChecked = settings.BeaconRandomComment;
        BeaconCommentsTextBox.Text = string.Join(Environment.NewLine, settings.BeaconComments);

        // Symbol picker
        SymbolPresetComboBox.ItemsSource = Presets;
        // The text boxes are filled before the combo selection is set, so Custom, which leaves
        // them alone, still shows the saved values.
        SymbolTableTextBox.Text = settings.BeaconSymbolTable;
        SymbolCodeTextBox.Text = settings.BeaconSymbolCode;
        // The preset is found by table and code. For example, table "/" with code ">" selects Car,
        // and anything unmatched selects Custom.
        var match = Presets.FirstOrDefault(p =>
            p.Table == settings.BeaconSymbolTable && p.Code == settings.BeaconSymbolCode);
        SymbolPresetComboBox.SelectedItem = match ?? Presets[^1]; // Custom
    }

    private void SymbolPresetComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Choosing Custom keeps whatever the user typed, because its code is empty.
        if (SymbolPresetComboBox.SelectedItem is SymbolPreset p && !string.IsNullOrEmpty(p.Code))
        {
            SymbolTableTextBox.Text = p.Table;
            SymbolCodeTextBox.Text = p.Code;
        }
    }

    /// <summary>
    /// The form values are applied first, so the beacon uses what is on screen. They also stay in
    /// _settings even if the dialog is later cancelled.
    /// </summary>
    private async void BeaconNowButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSettings();
        var ok = await _beaconService.SendBeaconNowAsync(_settings);
        if (!ok)
            MessageBox.Show(this, "Cannot beacon: make sure Call-SSID, Passcode, Coords are set and you are Connected.", "Beacon", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private async void LocateButton_Click(object sender, RoutedEventArgs e)
    {
        // Null means detection failed. On success only the text boxes change, and _settings picks
        // the values up on the next ApplyToSettings.
        var loc = await LocationService.DetectAsync();
        if (loc is not null)
        {
            MyLatTextBox.Text = loc.Latitude.ToString("F4", CultureInfo.InvariantCulture);
            MyLonTextBox.Text = loc.Longitude.ToString("F4", CultureInfo.InvariantCulture);
        }
        else
        {
            MessageBox.Show(this, "Could not auto-detect location.", "Location", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void TestVoiceButton_Click(object sender, RoutedEventArgs e)
    {
        var voice = VoiceComboBox.SelectedItem?.ToString();
        // Speaks a fixed sample with callsign "PELROTIA-9", 12 and "SW". It uses the voice chosen
        // in the combo, not the saved one.
        _voiceService.SpeakProximity("PELROTIA-9", 12, "SW", voice);
    }

    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        ApplyToSettings();
        DialogResult = true;
    }

    private void ExportButton_Click(object sender, RoutedEventArgs e)
    {
        // Settings are applied before the file dialog opens, so _settings is changed even if the
        // user cancels the save.
        ApplyToSettings();
        var dialog = new SaveFileDialog
        {
            Title = "Export AprsSimple Settings",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*",
            FileName = "AprsSimple-settings.json"
        };
        if (dialog.ShowDialog(this) == true)
        {
            SettingsService.ExportToFile(dialog.FileName, _settings);
            MessageBox.Show(this, "Settings exported!", "Export", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ImportButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Import AprsSimple Settings",
            Filter = "JSON files (*.json)|*.json|All files (*.*)|*.*"
        };
        if (dialog.ShowDialog(this) == true)
        {
            // A null result leaves the window open with nothing changed.
            var imported = SettingsService.ImportFromFile(dialog.FileName);
            if (imported is null)
            {
                MessageBox.Show(this, "Could not read that settings file.", "Import Error",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            ImportedSettings = imported;
            DialogResult = true;
        }
    }

    private void ApplyToSettings()
    {
        // The callsign is trimmed and upper-cased, so " ab1c-9 " becomes "AB1C-9". Blank input
        // falls back to "N0CAL-1", and a blank passcode below falls back to "-1".
        var call = MyCallTextBox.Text.Trim().ToUpperInvariant();
        _settings.MyCallsign = string.IsNullOrWhiteSpace(call) ? "N0CAL-1" : call;

        var pass = PasscodeTextBox.Text.Trim();
        _settings.Passcode = string.IsNullOrWhiteSpace(pass) ? "-1" : pass;

        // Text that fails to parse keeps the previous coordinate. Clearing the box therefore does
        // not clear the stored value.
        if (double.TryParse(MyLatTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mlat))
            _settings.MyLatitude = mlat;
        if (double.TryParse(MyLonTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var mlon))
            _settings.MyLongitude = mlon;

        _settings.UseAutoMyPosition = AutoPosCheckBox.IsChecked == true;
        _settings.AutoConnectOnStart = AutoConnectCheckBox.IsChecked == true;
        _settings.VoiceEnabled = VoiceEnabledCheckBox.IsChecked == true;
        _settings.SpeakIncomingChat = SpeakChatCheckBox.IsChecked == true;
        _settings.SelectedVoice = VoiceComboBox.SelectedItem?.ToString() ?? string.Empty;

        // The distance must be above zero and the cooldown zero or more. Otherwise the old value
        // is kept.
        if (double.TryParse(DistanceKmTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var km) && km > 0)
            _settings.AlertDistanceKm = km;

        if (int.TryParse(CooldownSecTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var sec) && sec >= 0)
            _settings.CooldownSeconds = sec;

        _settings.DistanceVolumeEnabled = DistVolEnabledCheckBox.IsChecked == true;
        // A parsed value is clamped, so 2 becomes 5 and 150 becomes 100. Unparsable text keeps the
        // old percentage.
        if (int.TryParse(DistVolMinTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var minVol))
            _settings.DistanceVolumeMinPercent = Math.Clamp(minVol, 5, 100);
        if (double.TryParse(DistVolHystTextBox.Text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out var hyst) && hyst >= 0)
            _settings.DistanceVolumeHysteresisKm = hyst;

        _settings.AutoSortByDistance = AutoSortCheckBox.IsChecked == true;
        // Splitting on both CR and LF with RemoveEmptyEntries stops CRLF line ends from producing
        // empty items. Lines are trimmed, whitespace-only lines are dropped, and the order is
        // kept.
        _settings.CannedMessages = CannedMessagesTextBox.Text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();

        _settings.BeaconEnabled = BeaconEnabledCheckBox.IsChecked == true;
        // A parsed interval is clamped to 1–1440 minutes, so 0 becomes 1 and 2000 becomes 1440.
        if (int.TryParse(BeaconIntervalTextBox.Text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var interval))
            _settings.BeaconIntervalMinutes = Math.Clamp(interval, 1, 1440);

        var symTable = SymbolTableTextBox.Text.Trim();
        var symCode = SymbolCodeTextBox.Text.Trim();
        // Only the first character is kept, so "/>" in the table box becomes "/". Empty boxes
        // become "/" and "-", which matches the House preset.
        _settings.BeaconSymbolTable = string.IsNullOrEmpty(symTable) ? "/" : symTable[..1];
        _settings.BeaconSymbolCode = string.IsNullOrEmpty(symCode) ? "-" : symCode[..1];
        _settings.BeaconRandomComment = BeaconRandomCheckBox.IsChecked == true;
        _settings.BeaconComments = BeaconCommentsTextBox.Text
            .Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(l => l.Trim())
            .Where(l => !string.IsNullOrWhiteSpace(l))
            .ToList();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closing with false does not undo values that Export or Beacon Now already wrote into the
        // shared _settings.
        DialogResult = false;
    }
}
