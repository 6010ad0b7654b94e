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
}
