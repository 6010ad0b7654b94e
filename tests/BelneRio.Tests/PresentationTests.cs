/*
 * Covers the pure helpers behind the panel. PanelPresentation picks the aircraft name, the row
 * list, the wind text and the arrow bearings. GaugeScales maps a raw reading to a needle position
 * and flags, using default preferences and the Limits metadata.
 */
namespace BelneRio.Tests;

public class PresentationTests
{
    static readonly AircraftMetadata Limits = new("LS8", 270, 600, new Dictionary<int, string>(), false, null, "ls8");

    [Fact]
    public void AircraftNamePrefersTheCatalogAndDropsTheVariant()
    {
        // A non-blank catalog name wins and is trimmed.
        Assert.Equal("Catalog", PanelPresentation.AircraftName("Model", " Catalog "));
        // A parenthesised variant is stripped; an unresolved TT: key, an empty catalog name with
        // it, or no names at all give the generic name.
        Assert.Equal("ASG 29", PanelPresentation.AircraftName("ASG 29 (18m)", null));
        Assert.Equal("Your glider", PanelPresentation.AircraftName("TT:ATCCOM.AC_MODEL", ""));
        Assert.Equal("Your glider", PanelPresentation.AircraftName(null, null));
    }

    [Fact]
    public void RowsMergeWindAndHideFlapsOnlyWhenKnownAbsent()
    {
        var selected = new[] { "wind_speed", "heading", "wind_direction", "flaps" };
        // wind_speed and wind_direction merge into one wind row at the first one's place; flaps
        // are dropped only when false says they are absent, not when null leaves it unknown.
        Assert.Equal(new[] { "wind", "heading" }, PanelPresentation.Rows(selected, false));
        Assert.Equal(new[] { "wind", "heading", "flaps" }, PanelPresentation.Rows(selected, null));
    }

    [Fact]
    public void WindAndArrows()
    {
        var readings = new Dictionary<string, Reading> { ["wind_direction"] = new(null, "N/A", "°"), ["wind_speed"] = new(5, "10", "kt") };
        Assert.Equal("N/A @ 10 kt", PanelPresentation.Wind(readings));
        readings["wind_direction"] = new(90, "90", "°");
        Assert.Equal("90° @ 10 kt", PanelPresentation.Wind(readings));
        // The wind arrow points opposite the reported direction, so 350 gives 170; a heading of
        // -30 wraps to 330, and NaN gives no arrow.
        Assert.Equal(170, PanelPresentation.ArrowBearing("wind", 350));
        Assert.Equal(330, PanelPresentation.ArrowBearing("heading", -30));
        Assert.Null(PanelPresentation.ArrowBearing("heading", double.NaN));
    }

    [Fact]
    public void GaugesScaleToTheLimits()
    {
        var preferences = new FeederPreferences();
        // 152.4 m is 500 ft and sits at mid-scale; a negative height pins the needle at 0 with a
        // flag set.
        Assert.Equal(new GaugeScale(0.5), GaugeScales.Calculate("altitude_agl", 152.4, preferences, Limits));
        Assert.Equal(new GaugeScale(0, false, true, false), GaugeScales.Calculate("altitude_agl", -1, preferences, Limits));
        // Without a Vne, the TAS gauge has no scale at all.
        Assert.Null(GaugeScales.Calculate("tas", 40, preferences, Limits with { VneTasKph = null }));
        Assert.False(GaugeScales.Calculate("tas", 75, preferences, Limits)!.Warning);
        Assert.Equal(new GaugeScale(1, true, false, true), GaugeScales.Calculate("tas", 90, preferences, Limits));
        // IAS is scaled even with no metadata; 41.67 m/s, which is 150 km/h, sits at mid-scale.
        Assert.Equal(0.5, GaugeScales.Calculate("ias", 41.666666666666664, preferences, null!)!.Position, 6);
        // A weight of 650 against the 600 limit pins the needle at 1.
        Assert.Equal(new GaugeScale(1, true), GaugeScales.Calculate("weight", 650, preferences, Limits));
        // 1.25 m/s lands at 0.75, so the vertical speed gauge is centred on zero.
        Assert.Equal(new GaugeScale(0.75), GaugeScales.Calculate("vspeed", 1.25, preferences, Limits));
        Assert.Equal(new GaugeScale(0, false, true, false), GaugeScales.Calculate("netto", -6, preferences, Limits));
        // 0.001 m/s rounds to 0 ft/min, so the needle centres.
        Assert.Equal(0.5, GaugeScales.Calculate("vspeed", 0.001, preferences, Limits)!.Position);
        // Heading has no gauge and gets null.
        Assert.Null(GaugeScales.Calculate("heading", 10, preferences, Limits));
    }
}
