namespace BelneRio;

/// <summary>
/// double.IsFinite, which net48 lacks.
/// </summary>
static class DoubleExtensions {
  extension(double) {
    public static bool IsFinite(double value) => !double.IsNaN(value) && !double.IsInfinity(value);
  }
}
