/*
 * Appends timestamped lines to a per-user log file and discards I/O and permission errors, so
 * those failures never reach the caller.
 */
namespace BelneRio;

static class Log {
  public static readonly string FilePath = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
    "BelneRio", "feeder.log");

  public static void Write(string message) {
    try {
      Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
      // Past 1,000,000 bytes the log replaces any earlier .old copy, so at most two files exist.
      if (File.Exists(FilePath) && new FileInfo(FilePath).Length > 1_000_000) File.Move(FilePath, FilePath + ".old", true);
      File.AppendAllText(FilePath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
    } catch (Exception error) when (error is IOException or UnauthorizedAccessException) { }
  }
}
