namespace BelneRio;

/// <summary>
/// What the SDK generates for net6+ Windows Forms projects, written out for net48.
/// </summary>
static class ApplicationConfiguration {
  public static void Initialize() {
    Application.EnableVisualStyles();
    Application.SetCompatibleTextRenderingDefault(false);
  }
}
