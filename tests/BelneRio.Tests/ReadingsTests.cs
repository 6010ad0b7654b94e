/*
 * Checks Readings.Create, which turns a FlightData sample into readings keyed by channel id, each
 * with a value, text and unit converted per FeederPreferences. It also checks Readings.Files,
 * which maps the chosen text channels to file names and contents. Defaults give feet, knots and
 * Celsius. The tests cover the sign markers on vertical speed, N/A for impossible or missing
 * values, and flap display drawn from catalog metadata.
 */
namespace BelneRio.Tests;

public class ReadingsTests
{
    static readonly AircraftMetadata Flapped = new("ASG 29", 270, 600, new Dictionary<int, string> { [3] = "+1" }, true, 7, "asg29");

    [Fact]
    public void ConvertsAndFormatsASample()
    {
        var readings = Readings.Create(new FlightData { Altitude = 1000, Heading = 359.6, GroundSpeed = 30, Tas = 32, VerticalSpeed = 1.5, WindZ = -5, Weight = 450, Temperature = 15, SimRate = 2 }, new FeederPreferences());
        // 1000 m is 3,280.8 ft, shown rounded with a group separator; the heading of 359.6 rounds
        // to 360 and wraps to 0.
        Assert.Equal("3,281", readings["altitude_asl"].Text);
        Assert.Equal("0", readings["heading"].Text);
        // 30 m/s is 58.3 kt, shown as 58, while TAS keeps one decimal: 32 m/s is 62.2 kt.
        Assert.Equal(("58", "kt"), (readings["speed"].Text, readings["speed"].Unit));
        Assert.Equal("62.2", readings["tas"].Text);
        // 1.5 m/s is 295 ft/min, marked with an up triangle.
        Assert.Equal("▴ 295", readings["vspeed"].Text);
        // A wind of 5 m/s along -Z reads as direction 0 at 9.7 kt, rounded to 10.
        Assert.Equal(("0", "10 kt"), (readings["wind_direction"].Text, readings["wind_speed"].Display));
        Assert.Equal(("15.0 °C", "2.0×"), (readings["temperature"].Display, readings["sim_rate"].Display));
        Assert.Equal(("Up", "Airborne"), (readings["gear"].Text, readings["on_ground"].Text));
    }

    [Fact]
    public void SignsFollowTheRoundedVerticalSpeed()
    {
        var metric = new FeederPreferences { VerticalSpeed = "m/s" };
        // -1.5 gets a down triangle, while -0.01 rounds to zero and loses its sign; netto instead
        // shows a + sign and one decimal, so -0.01 becomes 0.0.
        Assert.Equal("▾ 1.5", Readings.Create(new FlightData { VerticalSpeed = -1.5 }, metric)["vspeed"].Text);
        Assert.Equal("0", Readings.Create(new FlightData { VerticalSpeed = -0.01 }, metric)["vspeed"].Text);
        Assert.Equal("+1.2", Readings.Create(new FlightData { WindY = 1.2 }, metric)["netto"].Text);
        Assert.Equal("0.0", Readings.Create(new FlightData { WindY = -0.01 }, metric)["netto"].Text);
    }

    [Fact]
    public void ImpossibleValuesAndNoSampleAreNotAvailable()
    {
        // A negative IAS, a zero weight and a NaN altitude are all unavailable, and with no wind
        // or flap data in the sample, wind_direction and flaps read N/A as well.
        var readings = Readings.Create(new FlightData { Ias = -1, Weight = 0, Altitude = double.NaN }, new FeederPreferences());
        Assert.All(new[] { "ias", "weight", "altitude_asl", "wind_direction", "flaps" }, id => Assert.Equal(("N/A", "N/A"), (readings[id].Text, readings[id].Display)));
        // A null sample still yields every reading, each with a null value.
        Assert.All(Readings.Create(null, new FeederPreferences()).Values, reading => Assert.Null(reading.Value));
    }

    [Fact]
    public void FlapsUseTheCatalogLabelsAndCount()
    {
        var sample = new FlightData { FlapIndex = 2, FlapCount = 3 };
        var native = Readings.Create(sample, new FeederPreferences())["flaps"];
        // Without catalog metadata, the raw index is shown with the unit index.
        Assert.Equal(("2", "index"), (native.Text, native.Unit));
        // Index 2 shows the label stored under key 3, so the catalog labels sit one above the
        // index.
        Assert.Equal("+1", Readings.Create(sample, new FeederPreferences(), Flapped)["flaps"].Display);
        // The catalog's seven positions admit an index the sample's three do not.
        Assert.Equal(5, Readings.Create(sample with { FlapIndex = 5 }, new FeederPreferences(), Flapped)["flaps"].Value);
        // A fractional index is rejected, and HasFlaps false suppresses the reading even for a
        // valid index.
        Assert.Null(Readings.Create(sample with { FlapIndex = 1.5 }, new FeederPreferences())["flaps"].Value);
        Assert.Null(Readings.Create(sample, new FeederPreferences(), Flapped with { HasFlaps = false })["flaps"].Value);
    }

    [Fact]
    public void FilesCarryUnitsOnlyWhenAsked()
    {
        var preferences = new FeederPreferences { TextChannels = new[] { "heading", "speed", "weight" } };
        var readings = Readings.Create(new FlightData { Heading = 245, GroundSpeed = 30 }, preferences);
        // Heading writes to heading_true.txt with its degree sign even without units, and a
        // missing weight writes N/A.
        Assert.Equal(new Dictionary<string, string> { ["heading_true.txt"] = "245°", ["speed.txt"] = "58", ["weight.txt"] = "N/A" }, Readings.Files(readings, preferences));
        preferences.IncludeUnits = true;
        // With IncludeUnits set, speed gains " kt", while heading and N/A stay unchanged.
        Assert.Equal(new Dictionary<string, string> { ["heading_true.txt"] = "245°", ["speed.txt"] = "58 kt", ["weight.txt"] = "N/A" }, Readings.Files(readings, preferences));
    }
}
