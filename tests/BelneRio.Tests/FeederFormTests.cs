namespace BelneRio.Tests;

[Collection("UI")]
public class FeederFormTests
{
    static string PlacementPath => Path.Combine(TestEnvironment.DataFolder, "window.json");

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
    
    /// <summary>Runs a diagnostic FeederForm over the SimConnect stand-in with a flight file.</summary>
    static void WithSimulator(string flight, Action<FeederForm, TelemetryPanel, string, Func<string, string>> test)
    {
        var output = TestEnvironment.Folder("output");
        var flightPath = Path.Combine(TestEnvironment.Folder("simulator"), "flight.json");
        File.WriteAllText(flightPath, flight);
        string Read(string file) => File.Exists(Path.Combine(output, file)) ? File.ReadAllText(Path.Combine(output, file)) : "";
        Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", flightPath);
        try
        {
            TestEnvironment.OnUiThread(() =>
            {
                using var form = new FeederForm(Options.Load(new[] { "--output", output, "--diagnostic", "60" }));
                form.Show();
                var panel = form.Controls.OfType<TelemetryPanel>().Single();
                TestEnvironment.PumpUntil(() => panel.State == "LIVE");
                test(form, panel, flightPath, Read);
                form.Close();
            });
        }
        finally { Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", TestEnvironment.NoSimulator); }
    }

    [Fact]
    public void FeedsTheSimulatorsValuesIntoTheFilesAndThePanelUntilItQuits() => WithSimulator(
        """{"ATC MODEL":"LS8","PLANE ALTITUDE":1000,"PLANE HEADING DEGREES TRUE":90,"GROUND VELOCITY":50,"VERTICAL SPEED":-2}""",
        (form, panel, flight, read) =>
        {
            TestEnvironment.PumpUntil(() => read("altitude_asl.txt") == "3,281");
            Assert.Equal(("90°", "97", "▾ 394"), (read("heading_true.txt"), read("speed.txt"), read("vspeed.txt")));
            Assert.Equal(("LS8", "3,281 ft"), (panel.Aircraft, panel.Readings["altitude_asl"].Display));
            // The stand-in reads the file anew each second.
            File.WriteAllText(flight, """{"PLANE ALTITUDE":2000}""");
            TestEnvironment.PumpUntil(() => read("altitude_asl.txt") == "6,562", seconds: 3);
            File.Delete(flight);
            TestEnvironment.PumpUntil(() => panel.State == "WAITING FOR SIMULATOR");
            Assert.All(new[] { "altitude_asl.txt", "heading_true.txt", "speed.txt", "vspeed.txt" }, file => Assert.Equal("N/A", read(file)));
        });

    [Fact]
    public void SettingsSavedWithOkReachTheFileThePanelAndTheOutput()
    {
        var settingsPath = Path.Combine(TestEnvironment.DataFolder, "settings.json");
        try
        {
            WithSimulator("""{"PLANE ALTITUDE":1000,"AIRSPEED INDICATED":20}""", (form, panel, _, read) =>
            {
                // The dialog is modal, so a timer edits it and presses OK once it is open.
                using var timer = new System.Windows.Forms.Timer { Interval = 100 };
                timer.Tick += (_, _) =>
                {
                    if (Application.OpenForms.OfType<SettingsForm>().SingleOrDefault() is not { } dialog) return;
                    timer.Stop();
                    ((ComboBox)dialog.Controls.Find("Altitude", true).Single()).SelectedItem = "m";
                    ((CheckedListBox)dialog.Controls.Find("TextChannels", true).Single()).SetItemChecked(Array.FindIndex(Channels.All, c => c.Id == "ias"), true);
                    ((CheckedListBox)dialog.Controls.Find("PanelChannels", true).Single()).SetItemChecked(Array.FindIndex(Channels.All, c => c.Id == "vspeed"), false);
                    ((Button)dialog.AcceptButton!).PerformClick();
                };
                timer.Start();
                form.Controls.OfType<Button>().Single(button => button.Text == "Settings…").PerformClick();
                Assert.Equal("1,000", read("altitude_asl.txt"));
                Assert.Equal("38.9", read("airspeed_indicated.txt"));
                Assert.Equal("1,000 m", panel.Readings["altitude_asl"].Display);
                Assert.DoesNotContain("vspeed", panel.Preferences.PanelChannels);
            });
            var saved = FeederPreferences.Load(settingsPath, out var error);
            Assert.Null(error);
            Assert.Equal("m", saved.Altitude);
            Assert.Equal(Channels.DefaultFiles.Append("ias"), saved.TextChannels);
            Assert.Equal(Channels.DefaultPanel.Where(id => id != "vspeed"), saved.PanelChannels);
        }
        finally { File.Delete(settingsPath); }
    }
}
