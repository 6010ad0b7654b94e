namespace BelneRio;

/// <summary>
/// One value the feeder can show: its saved id, display name, output file name, unit category and
/// tool-tip description.
/// </summary>
public sealed record Channel(string Id, string Name, string File, string Category, string Description);
