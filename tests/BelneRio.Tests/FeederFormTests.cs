namespace BelneRio.Tests;

[Collection("UI")]
public class FeederFormTests
{
    static readonly string PlacementPath = Path.Combine(Path.GetDirectoryName(Log.FilePath)!, "window.json");

    [Fact]
    public void OpensWaitingForTheSimulatorWhereItWasLeftAndSavesItsPlaceOnClose()
    {
        var output = TestEnvironment.Folder("output");
        new WindowPlacement(140, 90, 400, 300, false).Save(PlacementPath);
        TestEnvironment.OnUiThread(() =>
        {
            using var form = new FeederForm(Options.Load(new[] { "--output", output }));
            form.Show();
            Application.DoEvents();
            var panel = form.Controls.OfType<TelemetryPanel>().Single();
            Assert.Equal("WAITING FOR SIMULATOR", panel.State);
            Assert.Equal(new Point(140, 90), form.Location);
            Assert.Equal(400, form.Width);
            form.Location = new Point(60, 70);
            form.Close();
        });
        var saved = WindowPlacement.Load(PlacementPath)!;
        Assert.Equal((60, 70, 400), (saved.X, saved.Y, saved.Width));
    }
    
    [Fact]
    public void FeedsTheSimulatorsValuesIntoTheFilesAndThePanelUntilItQuits()
    {
        var output = TestEnvironment.Folder("output");
        var flight = Path.Combine(TestEnvironment.Folder("simulator"), "flight.json");
        File.WriteAllText(flight, """{"ATC MODEL":"LS8","PLANE ALTITUDE":1000,"PLANE HEADING DEGREES TRUE":90,"GROUND VELOCITY":50,"VERTICAL SPEED":-2}""");
        string Read(string file) => File.Exists(Path.Combine(output, file)) ? File.ReadAllText(Path.Combine(output, file)) : "";
        Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", flight);
        try
        {
            TestEnvironment.OnUiThread(() =>
            {
                using var form = new FeederForm(Options.Load(new[] { "--output", output, "--diagnostic", "60" }));
                form.Show();
                var panel = form.Controls.OfType<TelemetryPanel>().Single();
                TestEnvironment.PumpUntil(() => Read("altitude_asl.txt") == "3,281");
                Assert.Equal(("90°", "97", "▾ 394"), (Read("heading_true.txt"), Read("speed.txt"), Read("vspeed.txt")));
                Assert.Equal(("LIVE", "LS8", "3,281 ft"), (panel.State, panel.Aircraft, panel.Readings["altitude_asl"].Display));
                // The stand-in reads the file anew each second.
                File.WriteAllText(flight, """{"PLANE ALTITUDE":2000}""");
                TestEnvironment.PumpUntil(() => Read("altitude_asl.txt") == "6,562", seconds: 3);
                File.Delete(flight);
                TestEnvironment.PumpUntil(() => panel.State == "WAITING FOR SIMULATOR");
                Assert.All(new[] { "altitude_asl.txt", "heading_true.txt", "speed.txt", "vspeed.txt" }, file => Assert.Equal("N/A", Read(file)));
                form.Close();
            });
        }
        finally { Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", TestEnvironment.NoSimulator); }
    }
}
