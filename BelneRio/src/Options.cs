using System.Globalization;

namespace BelneRio;

/// <summary>
/// The command line. DiagnosticSeconds is 0 for a normal run.
/// </summary>
sealed record Options(string OutputDirectory, bool Minimized, int DiagnosticSeconds) {
  const string Usage = "Usage: \"MIRINOR Stream Feeder.exe\" [--output DIR] [--minimized] [--diagnostic SECONDS]";

  public static Options Load(string[] args) {
    string output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "MIRINOR Stream Feeder");
    bool minimized = false;
    int seconds = 0;
    for (int index = 0; index < args.Length; index++) {
      switch (args[index]) {
        case "--output" when index + 1 < args.Length: output = args[++index]; break;
        case "--minimized": minimized = true; break;
        case "--diagnostic" when index + 1 < args.Length && int.TryParse(args[index + 1], NumberStyles.None, CultureInfo.InvariantCulture, out seconds) && seconds > 0: index++; break;
        default: throw new ArgumentException($"Unknown or incomplete option \"{args[index]}\". {Usage}");
      }
    }
    return new(Path.GetFullPath(output), minimized, seconds);
  }
}
