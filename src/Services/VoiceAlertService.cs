using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Speech.Synthesis;
using System.Threading;
using System.Threading.Tasks;
using AprsSimple.Models;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AprsSimple.Services;

/// <summary>
/// Speaks proximity and chat alerts through the system's speech synthesizer and plays sine tones.
/// Speech is queued and never blocks the caller.
/// </summary>
public class VoiceAlertService : IDisposable
{
    private static readonly Dictionary<string, string> DirectionWords = new(StringComparer.OrdinalIgnoreCase)
    {
        ["N"] = "north", ["NE"] = "north east", ["E"] = "east", ["SE"] = "south east",
        ["S"] = "south", ["SW"] = "south west", ["W"] = "west", ["NW"] = "north west"
    };

    private readonly SpeechSynthesizer _synth = new();
    private readonly SemaphoreSlim _speechLock = new(1, 1);
    private readonly string _defaultVoice;
    private string? _selectedVoice;

    /// <summary>Fires when speech for a station starts and ends. Args: (callsign, isSpeaking).</summary>
    public event Action<string, bool>? SpeakingStateChanged;

    public VoiceAlertService() => _defaultVoice = _synth.Voice.Name;

    public List<string> GetInstalledVoices() =>
        _synth.GetInstalledVoices().Where(v => v.Enabled).Select(v => v.VoiceInfo.Name).ToList();

    /// <summary>
    /// Blank or unknown names leave the current voice selected.
    /// </summary>
    public void SelectVoice(string name)
    {
        if (!string.IsNullOrWhiteSpace(name) && GetInstalledVoices().Contains(name))
            _selectedVoice = name;
    }

    /// <summary>
    /// Speaks e.g. "Home, 2.4 kilometers, north": the tag or else the callsign spelled out.
    /// </summary>
    public void SpeakProximity(string callsign, double km, string direction, string? voice = null, string? tag = null, int volumePercent = 100)
    {
        string distance = km.ToString(km < 10 ? "0.#" : "0", CultureInfo.InvariantCulture);
        string where = DirectionWords.TryGetValue(direction.Trim(), out var word) ? word : direction;
        _ = SpeakAsync(callsign, $"{NameOf(callsign, tag)}, {distance} kilometers, {where}", voice, volumePercent);
    }

    public void SpeakChatMessage(string fromCall, string text, string? voice, string? tag)
    {
        _ = SpeakAsync(fromCall, $"{NameOf(fromCall, tag)} says: {text}", voice, 100);
    }

    /// <summary>
    /// Plays a sine tone; the task ends when it has played.
    /// </summary>
    public async Task PlayToneAsync(int hz, int durationMs, int volumePercent)
    {
        var done = new TaskCompletionSource();
        using var output = new WaveOutEvent();
        var tone = new SignalGenerator(44100, 1)
        {
            Type = SignalGeneratorType.Sin,
            Frequency = hz,
            Gain = 0.3 * Math.Clamp(volumePercent, 0, 100) / 100.0
        };
        output.PlaybackStopped += (_, _) => done.TrySetResult();
        output.Init(tone.Take(TimeSpan.FromMilliseconds(durationMs)));
        output.Play();
        await done.Task;
    }

    /// <summary>
    /// Off does nothing, Tone plays the tone, Voice speaks, ToneVoice plays the tone and then
    /// speaks.
    /// </summary>
    public async Task AlertZoneAsync(WatchedStation station, double km, string direction, StationAlertType alertType, string? voice, int toneHz, int volumePercent)
    {
        if (alertType is StationAlertType.Tone or StationAlertType.ToneVoice)
            await PlayToneAsync(toneHz, 260, volumePercent);
        if (alertType is StationAlertType.Voice or StationAlertType.ToneVoice)
            SpeakProximity(station.Callsign, km, direction, voice, station.Tag, volumePercent);
    }

    private static string NameOf(string callsign, string? tag)
    {
        if (!string.IsNullOrWhiteSpace(tag))
            return tag.Trim();
        // Spelled out, so "W1AW-9" is read as "W 1 A W dash 9".
        return string.Join(" ", callsign.Trim().Select(c => c == '-' ? "dash" : c.ToString()));
    }

    /// <summary>
    /// One utterance at a time, so each keeps its own voice and volume.
    /// </summary>
    private async Task SpeakAsync(string callsign, string text, string? voice, int volumePercent)
    {
        await _speechLock.WaitAsync();
        try
        {
            SpeakingStateChanged?.Invoke(callsign, true);
            await Task.Run(() =>
            {
                // The given voice if installed, else the selected one, else the synthesizer's default.
                var installed = GetInstalledVoices();
                string? name = new[] { voice, _selectedVoice, _defaultVoice }.FirstOrDefault(v => v is not null && installed.Contains(v));
                if (name is not null)
                    _synth.SelectVoice(name);
                _synth.Volume = Math.Clamp(volumePercent, 0, 100);
                _synth.Speak(text);
            });
        }
        finally
        {
            SpeakingStateChanged?.Invoke(callsign, false);
            _speechLock.Release();
        }
    }

    public void Dispose()
    {
        _synth.SpeakAsyncCancelAll();
        _synth.Dispose();
    }
}
