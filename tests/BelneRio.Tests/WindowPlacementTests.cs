namespace BelneRio.Tests;

public class WindowPlacementTests
{
    static readonly Rectangle Left = new(0, 0, 1000, 800), Right = new(1000, 0, 800, 600);

    [Fact]
    public void FitKeepsTheWindowOnTheScreenItOverlapsMost()
    {
        // Mostly on the right screen, hanging off its bottom-right corner.
        Assert.Equal(new Rectangle(1400, 400, 400, 200), new WindowPlacement(1700, 500, 400, 200, false).Fit(new(100, 100), new[] { Left, Right }, Left));
        // On no screen: the primary one takes it; too small: the minimum wins.
        Assert.Equal(new Rectangle(0, 0, 300, 150), new WindowPlacement(-5000, -5000, 50, 50, false).Fit(new(300, 150), new[] { Left, Right }, Left));
        // Wider than the screen: the width shrinks to it and X is pinned to its left.
        Assert.Equal(new Rectangle(1000, 10, 800, 90), new WindowPlacement(1200, 10, 3000, 200, false).Fit(new(100, 100), new[] { Right }, Left, fixedHeight: 90));
    }

    [Fact]
    public void SavedPlacementsLoadBackAndInvalidOnesAreDropped()
    {
        var folder = TestEnvironment.Folder("placement");
        var path = Path.Combine(folder, "window.json");
        var placement = new WindowPlacement(10, 20, 300, 200, true) { IsOpen = true, Minimized = true };
        placement.Save(path);
        Assert.Equal(placement, WindowPlacement.Load(path));
        Assert.DoesNotContain("IsValid", File.ReadAllText(path));
        new WindowPlacement(10, 20, 0, 200, false).Save(path);
        Assert.Null(WindowPlacement.Load(path));
        Assert.Null(WindowPlacement.Load(Path.Combine(folder, "missing.json")));
    }
}
