/*
 * Provides two fixed colour themes as immutable records, a dark Night and a light Day, each built
 * once from hex strings; the Dark flag tells callers which kind a palette is.
 */
namespace BelneRio;

#nullable enable

internal sealed record Palette(
    System.Drawing.Color Background,
    System.Drawing.Color Sidebar,
    System.Drawing.Color Panel,
    System.Drawing.Color Button,
    System.Drawing.Color Line,
    System.Drawing.Color Text,
    System.Drawing.Color Muted,
    System.Drawing.Color Accent,
    System.Drawing.Color Secondary,
    System.Drawing.Color Focus,
    bool Dark)
{
    /// <summary>
    /// Turns an HTML hex string such as "#ffffff" into a Color for the theme constructors below.
    /// </summary>
    private static System.Drawing.Color C(string value) => System.Drawing.ColorTranslator.FromHtml(value);
    public static Palette Night { get; } = new(C("#0d1418"), C("#111c21"), C("#17242a"), C("#20323a"), C("#304a53"), C("#edf7f6"), C("#a8bcc4"), C("#78d8b7"), C("#9db7ff"), C("#f7dd8a"), true);
    public static Palette Day { get; } = new(C("#edf3f7"), C("#e5eef3"), C("#ffffff"), C("#eef4f7"), C("#a9bdc8"), C("#183142"), C("#586f7d"), C("#168060"), C("#3e63a8"), C("#a86600"), false);
}
