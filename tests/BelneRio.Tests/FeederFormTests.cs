namespace BelneRio.Tests;

/// <summary>
/// Shares one collection so these tests never run in parallel. They all change SIMCONNECT_STANDIN
/// and BELNERIO_REFERENCE_URL and queue work on the single UI thread.
/// </summary>
[Collection("UI")]
public class FeederFormTests
{
    static string PlacementPath => Path.Combine(TestEnvironment.DataFolder, "window.json");

    [Fact]
    public void OpensWaitingForTheSimulatorWhereItWasLeftAndSavesItsPlaceOnClose()
    {
        var output = TestEnvironment.Folder("output");
        // Written before the form exists, because the form reads its placement when it opens.
        new WindowPlacement(140, 90, 400, 300, false).Save(PlacementPath);
        TestEnvironment.OnUiThread(() =>
        {
            // A diagnostic run, so no update check reaches for the update server.
            using var form = new FeederForm(Options.Load(new[] { "--output", output, "--diagnostic", "60" }));
            form.Show();
            // Lets the form finish showing before the placement is checked.
            Application.DoEvents();
            var panel = form.Controls.OfType<TelemetryPanel>().Single();
            Assert.Equal("WAITING FOR SIMULATOR", panel.State);
            Assert.Equal(new Point(140, 90), form.Location);
            Assert.Equal(400, form.Width);
            form.Location = new Point(60, 70);
            form.Close();
        });
        // Read after OnUiThread returns, so the form has closed and saved its placement.
        var saved = WindowPlacement.Load(PlacementPath)!;
        Assert.Equal((60, 70, 400), (saved.X, saved.Y, saved.Width));
    }
    
    [Fact]
    public void ANormalStartChecksForUpdatesOnTheStatusLine()
    {
        // Mono counts root as an administrator, so the check stops before any download. As another
        // user it would reach for the update server, which no test may do.
        if (!new System.Security.Principal.WindowsPrincipal(System.Security.Principal.WindowsIdentity.GetCurrent()).IsInRole(System.Security.Principal.WindowsBuiltInRole.Administrator)) return;
        var output = TestEnvironment.Folder("output");
        TestEnvironment.OnUiThread(() =>
        {
            using var form = new FeederForm(Options.Load(new[] { "--output", output }));
            form.Show();
            var status = form.Controls.OfType<Label>().Single();
            // The check finishes asynchronously, so the status line is polled while messages pump.
            TestEnvironment.PumpUntil(() => status.Text == "Open the app normally (not as administrator) for automatic updates.");
            form.Close();
        });
    }

    /// <summary>Runs a diagnostic FeederForm over the SimConnect stand-in with a flight file.</summary>
    static void WithSimulator(string flight, Action<FeederForm, TelemetryPanel, string, Func<string, string>> test)
    {
        var output = TestEnvironment.Folder("output");
        var flightPath = Path.Combine(TestEnvironment.Folder("simulator"), "flight.json");
        File.WriteAllText(flightPath, flight);
        // Gives "" for a file not written yet, so a poll can start before the first write.
        string Read(string file) => File.Exists(Path.Combine(output, file)) ? File.ReadAllText(Path.Combine(output, file)) : "";
        // Set before the form is created and put back in finally, so later tests see no simulator.
        Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", flightPath);
        try
        {
            TestEnvironment.OnUiThread(() =>
            {
                using var form = new FeederForm(Options.Load(new[] { "--output", output, "--diagnostic", "60" }));
                form.Show();
                var panel = form.Controls.OfType<TelemetryPanel>().Single();
                // Each test body starts only once a first sample has arrived.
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
            // 1000 m / 0.3048 = 3280.8 ft, shown as "3,281".
            TestEnvironment.PumpUntil(() => read("altitude_asl.txt") == "3,281");
            // 50 m/s is 97.2 kt and -2 m/s is 393.7 ft/min, so the sink shows ▾ 394.
            Assert.Equal(("90°", "97", "▾ 394"), (read("heading_true.txt"), read("speed.txt"), read("vspeed.txt")));
            Assert.Equal(("LS8", "3,281 ft"), (panel.Aircraft, panel.Readings["altitude_asl"].Display));
            // The stand-in reads the file anew each second.
            File.WriteAllText(flight, """{"PLANE ALTITUDE":2000}""");
            // 2000 m is 6561.7 ft. Three seconds covers one re-read at one per second.
            TestEnvironment.PumpUntil(() => read("altitude_asl.txt") == "6,562", seconds: 3);
            File.Delete(flight);
            // With the file gone the simulator counts as lost, and every file falls back to "N/A".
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
                    // Returns until the dialog is open. Stopping first means the edits run only
                    // once.
                    if (Application.OpenForms.OfType<SettingsForm>().SingleOrDefault() is not { } dialog) return;
                    timer.Stop();
                    ((ComboBox)dialog.Controls.Find("Altitude", true).Single()).SelectedItem = "m";
                    ((CheckedListBox)dialog.Controls.Find("TextChannels", true).Single()).SetItemChecked(Array.FindIndex(Channels.All, c => c.Id == "ias"), true);
                    ((CheckedListBox)dialog.Controls.Find("PanelChannels", true).Single()).SetItemChecked(Array.FindIndex(Channels.All, c => c.Id == "vspeed"), false);
                    ((Button)dialog.AcceptButton!).PerformClick();
                };
                timer.Start();
                // This blocks while the modal dialog is open, so the asserts below run after OK.
                form.Controls.OfType<Button>().Single(button => button.Text == "Settings…").PerformClick();
                // In metres the 1000 m altitude shows unconverted. Files carry no units by
                // default.
                Assert.Equal("1,000", read("altitude_asl.txt"));
                // 20 m/s is 38.88 kt, shown as "38.9".
                Assert.Equal("38.9", read("airspeed_indicated.txt"));
                Assert.Equal("1,000 m", panel.Readings["altitude_asl"].Display);
                Assert.DoesNotContain("vspeed", panel.Preferences.PanelChannels);
            });
            // The settings are deleted in finally so that other tests load defaults.
            var saved = FeederPreferences.Load(settingsPath, out var error);
            Assert.Null(error);
            Assert.Equal("m", saved.Altitude);
            // A newly ticked channel goes after the defaults.
            Assert.Equal(Channels.DefaultFiles.Append("ias"), saved.TextChannels);
            Assert.Equal(Channels.DefaultPanel.Where(id => id != "vspeed"), saved.PanelChannels);
        }
        finally { File.Delete(settingsPath); }
    }

    [Fact]
    public void ShowsTheAircraftLimitsFromTheReferenceServiceAndLogsAFailureOnce()
    {
        // Port 0 lets the system pick a free port. The listener is stopped so HttpListener can
        // bind it.
        var free = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        free.Start();
        var address = $"http://127.0.0.1:{((System.Net.IPEndPoint)free.LocalEndpoint).Port}/";
        free.Stop();
        using var service = new System.Net.HttpListener { Prefixes = { address } };
        service.Start();
        string? asked = null;
        _ = Task.Run(async () =>
        {
            // The first glider asked for has flaps; any later one has none.
            for (var glider = """{"gliderKey":"asg29-18","displayName":"ASG 29-18","vneTasKph":285,"maxWeightKg":600,"hasFlaps":true,"flapCount":7,"flapLabels":{"7":"L"}}"""; ; glider = """{"gliderKey":"ls8","hasFlaps":false}""")
            {
                var context = await service.GetContextAsync();
                // Keeps only the first request's path.
                asked ??= context.Request.Url!.PathAndQuery;
                var body = System.Text.Encoding.UTF8.GetBytes("""{"ok":true,"schemaVersion":1,"status":"matched","glider":""" + glider + "}");
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });
        int Failures() => File.Exists(TestEnvironment.LogPath) ? File.ReadAllLines(TestEnvironment.LogPath).Count(line => line.Contains("Aircraft limits unavailable: ")) : 0;
        // The log spans the whole run, so failures are counted from this baseline.
        int before = Failures();
        WithSimulator("""{"ATC MODEL":"ASG29","WING SPAN":18,"FLAPS HANDLE INDEX":6,"FLAPS NUM HANDLE POSITIONS":7}""", (_, panel, flight, _) =>
        {
            // Nothing answers at the tests' reference address.
            TestEnvironment.PumpUntil(() => Failures() > before);
            // Two more samples fail the same way without another log line.
            var later = DateTime.UtcNow.AddSeconds(2.5);
            // 2.5 s allows two more one-second samples.
            TestEnvironment.PumpUntil(() => DateTime.UtcNow > later);
            Assert.Equal(before + 1, Failures());
            Assert.Null(panel.Metadata);
            // The new address is taken up while the form runs, with no restart.
            Environment.SetEnvironmentVariable("BELNERIO_REFERENCE_URL", address + "api/GetGliderReference.php");
            try
            {
                TestEnvironment.PumpUntil(() => panel.Metadata != null);
                // Model ASG29 and an 18 m span give ASG29_18m. Known flap positions add the
                // flapped class.
                Assert.Equal("/api/GetGliderReference.php?type=ASG29_18m&wingMeters=18&competitionClass=18m%20flapped", asked);
                Assert.Equal(("ASG 29-18", 7d), (panel.Metadata!.DisplayName, panel.FlapCount));
                // Index 6 reads catalog label 7, as labels count from one.
                TestEnvironment.PumpUntil(() => panel.Readings["flaps"].Display == "L");
                // A glider without flaps drops the flaps row, and the panel's height follows it.
                File.WriteAllText(flight, """{"ATC MODEL":"LS8"}""");
                // The second request gets the glider without flaps.
                TestEnvironment.PumpUntil(() => panel.Metadata.HasFlaps == false);
                Assert.Equal(panel.ContentSize.Height, panel.Height);
            }
            finally { Environment.SetEnvironmentVariable("BELNERIO_REFERENCE_URL", TestEnvironment.ReferenceUrl); }
        });
    }
}
