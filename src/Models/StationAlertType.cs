namespace AprsSimple.Models;

/// <summary>
/// How a zone alerts. The values double as combo-box indexes, so the order must stay.
/// </summary>
public enum StationAlertType
{
    Off,
    Voice,
    Tone,
    ToneVoice
}
