using System.Drawing;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelneRio;

/// <summary>
/// The bounds the main window should restore to.
/// </summary>
internal sealed record WindowPlacement(
    int X,
    int Y,
    int Width,
    int Height,
    bool Maximized)
{
    public bool IsOpen { get; init; }

    public bool Minimized { get; init; }

    /// Screen-clamped bounds: the size is at least the minimum and at most the
    /// working area of the screen the placement overlaps most (the primary one
    /// when it overlaps none), and <paramref name="fixedHeight"/> replaces the
    /// height when given. The position is moved so the window stays on that screen.
    public Rectangle Fit(Size minimum, Rectangle[] workingAreas, Rectangle primary, int? fixedHeight = null)
    {
        var bounds = new Rectangle(X, Y, Width, Height);
        var display = primary;
        long best = 0;
        foreach (var area in workingAreas)
        {
            var overlap = Rectangle.Intersect(bounds, area);
            // Area is a long because two int sides can overflow int; the Max guards keep a missed
            // overlap at zero.
            var intersection = (long)Math.Max(0, overlap.Width) * Math.Max(0, overlap.Height);
            // Strict comparison keeps the first of equally overlapped screens, and primary when
            // none overlaps.
            if (intersection > best) { display = area; best = intersection; }
        }

        var width = Math.Max(minimum.Width, Math.Min(Width, display.Width));
        // A given fixedHeight is used as is, ignoring the minimum and the screen height.
        var height = fixedHeight ?? Math.Max(minimum.Height, Math.Min(Height, display.Height));
        // Max(0, ...) keeps each clamp range valid when the window is larger than the screen,
        // since Math.Clamp throws if max < min. E.g. width 1000 on an 800-wide area pins X to
        // Left.
        return new(
            Math.Clamp(X, display.Left, display.Left + Math.Max(0, display.Width - width)),
            Math.Clamp(Y, display.Top, display.Top + Math.Max(0, display.Height - height)),
            width,
            height);
    }

    public static WindowPlacement? Load(string path)
    {
        if (!File.Exists(path)) return null;
        var placement = JsonSerializer.Deserialize<WindowPlacement>(File.ReadAllText(path));
        return placement is { IsValid: true } ? placement : null;
    }

    /// Atomic write through a temporary sibling file, so a crash mid-write can
    /// never leave a truncated file for <see cref="Load"/> to discard.
    public void Save(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temporaryPath = path + ".tmp";
        try
        {
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(this));
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            if (File.Exists(temporaryPath)) File.Delete(temporaryPath);
        }
    }

    /// <summary>
    /// Kept out of the saved JSON.
    /// </summary>
    [JsonIgnore]
    public bool IsValid =>
        Width is > 0 and <= 100_000 &&
        Height is > 0 and <= 100_000 &&
        X is >= -1_000_000 and <= 1_000_000 &&
        Y is >= -1_000_000 and <= 1_000_000;
}
