/*
 * Checks that settings survive SettingsService's save and load, and its export and import to a
 * chosen file. Sample and AssertSample define the fields that must come back, including nested
 * watched stations.
 */
using AprsSimple.Models;
using AprsSimple.Services;
using Xunit;

namespace AprsSimple.Tests;

public class SettingsServiceTests
{
    private static AppSettings Sample() => new()
    {
        MyCallsign = "AA1AA-7",
        Passcode = "12345",
        MyLatitude = 47.5,
        MyLongitude = -122.25,
        BeaconComments = new() { "hello" },
        WatchedStations = new() { new SavedStation { Callsign = "BB2BB", Tag = "Home", MaxDistanceKm = 5, FarAlertType = StationAlertType.Voice } }
    };

    /// <summary>
    /// FarToneHz is never set in Sample, so the 1400 expected here must come from the default on
    /// load.
    /// </summary>
    private static void AssertSample(AppSettings? s)
    {
        Assert.NotNull(s);
        Assert.Equal("AA1AA-7", s.MyCallsign);
        Assert.Equal(-122.25, s.MyLongitude);
        Assert.Equal(new[] { "hello" }, s.BeaconComments);
        var station = Assert.Single(s.WatchedStations);
        Assert.Equal(("BB2BB", "Home", 5.0, StationAlertType.Voice, 1400), (station.Callsign, station.Tag, station.MaxDistanceKm!.Value, station.FarAlertType, station.FarToneHz));
    }

    [Fact]
    public void SaveThenLoad_GivesTheSettingsBack()
    {
        // Save writes to a fixed path under LocalApplicationData. The test keeps any existing
        // file's text so it can put it back afterwards.
        string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AprsSimple", "settings.json");
        string? previous = File.Exists(path) ? File.ReadAllText(path) : null;
        try
        {
            SettingsService.Save(Sample());
            AssertSample(SettingsService.Load());
        }
        finally
        {
            // If there was no file before, the test's file is deleted; otherwise the old text is
            // restored.
            if (previous is null) File.Delete(path);
            else File.WriteAllText(path, previous);
        }
    }

    [Fact]
    public void ExportThenImport_GivesTheSettingsBack_AndABrokenFileGivesNull()
    {
        string path = Path.GetTempFileName();
        try
        {
            SettingsService.ExportToFile(path, Sample());
            AssertSample(SettingsService.ImportFromFile(path));

            // Malformed JSON and a missing file both give null instead of throwing.
            File.WriteAllText(path, "{ not json");
            Assert.Null(SettingsService.ImportFromFile(path));
            Assert.Null(SettingsService.ImportFromFile(path + ".missing"));
        }
        finally
        {
            File.Delete(path);
        }
    }
}
