namespace BelneRio;

/// <summary>
/// A formatted value. Value is null when there is no reading, and Text is then "N/A".
/// </summary>
public sealed record Reading(double? Value, string Text, string Unit)
{
    /// <summary>
    /// Degrees and the rate sign follow the number directly, so 245 with ° gives "245°".
    /// </summary>
    public string Display => Value is null ? "N/A" : Unit.Length == 0 ? Text : Unit is "°" or "×" ? Text + Unit : Text + " " + Unit;
}
