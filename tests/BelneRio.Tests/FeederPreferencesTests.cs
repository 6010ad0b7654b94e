/*
 * Checks that FeederPreferences.Load repairs whatever a settings file holds: unknown units fall
 * back, the panel scale is clamped, channel ids are migrated and filtered, and unreadable JSON
 * yields defaults with an error. A saved instance must load back from a nested folder that the
 * test itself never creates, with no temporary file left behind.
 */
namespace BelneRio.Tests;

public class FeederPreferencesTests
{
    /// <summary>
    /// Writes the JSON to settings.json in a fresh folder on each call, so tests never share a
    /// file, then returns what Load makes of it along with its error text.
    /// </summary>
    static FeederPreferences Load(string json, out string? error)
    {
        var path = Path.Combine(TestEnvironment.Folder("preferences"), "settings.json");
        File.WriteAllText(path, json);
        return FeederPreferences.Load(path, out error);
    }

    [Fact]
    public void LoadingResetsUnknownUnitsAndClampsTheScale()
    {
        // yards is not an accepted altitude unit and falls back to ft, a null temperature falls
        // back to °C, km/h is kept, and 200 is cut down to 175; the next assertion shows 50 raised
        // to 75.
        var preferences = Load("""{"Altitude":"yards","Airspeed":"km/h","Temperature":null,"PanelScale":200}""", out var error);
        Assert.Null(error);
        Assert.Equal(("ft", "km/h", "°C", 175), (preferences.Altitude, preferences.Airspeed, preferences.Temperature, preferences.PanelScale));
        Assert.Equal(75, Load("""{"PanelScale":50}""", out _).PanelScale);
    }

    [Fact]
    public void LoadingMigratesOldIdsAndDropsUnknownOnesAndDuplicatesInOrder()
    {
        // climb migrates to vspeed and altitude to altitude_asl, bogus is dropped, and the
        // trailing vspeed repeats the migrated climb, so only its first position is kept.
        var preferences = Load("""{"TextChannels":["climb","altitude","maccready","bogus","wind_vertical","vspeed"],"PanelChannels":[]}""", out _);
        Assert.Equal(new[] { "vspeed", "altitude_asl", "netto" }, preferences.TextChannels);
        // An explicitly empty list is kept as chosen; only null, as the next assertion shows,
        // brings back Channels.DefaultPanel.
        Assert.Empty(preferences.PanelChannels);
        Assert.Equal(Channels.DefaultPanel, Load("""{"PanelChannels":null}""", out _).PanelChannels);
    }

    [Fact]
    public void BadJsonGivesDefaultsAndAnError()
    {
        // Malformed JSON does not throw: Load returns default preferences and reports the problem
        // through error.
        var preferences = Load("{not json", out var error);
        Assert.StartsWith("Could not read telemetry settings", error);
        Assert.Equal(Channels.DefaultFiles, preferences.TextChannels);
    }

    [Fact]
    public void SavedPreferencesLoadBack()
    {
        var path = Path.Combine(TestEnvironment.Folder("preferences"), "nested", "settings.json");
        // The repeated ias comes back only once after the round trip.
        new FeederPreferences { Altitude = "m", IncludeUnits = true, TextChannels = new[] { "ias", "ias" } }.Save(path);
        var loaded = FeederPreferences.Load(path, out var error);
        Assert.Null(error);
        Assert.Equal(("m", true), (loaded.Altitude, loaded.IncludeUnits));
        Assert.Equal(new[] { "ias" }, loaded.TextChannels);
        // No path.tmp may remain next to the settings once Save returns.
        Assert.False(File.Exists(path + ".tmp"));
    }
}
