namespace BelneRio;

/// <summary>
/// Reference limits for the user aircraft. FlapLabels are keyed from 1.
/// </summary>
public sealed record AircraftMetadata(string DisplayName, double? VneTasKph, double? MaxWeightKg,
    IReadOnlyDictionary<int, string> FlapLabels, bool? HasFlaps, int? FlapCount, string GliderKey);
