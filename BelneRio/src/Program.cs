/*
 * Opens the feeder window after two single-instance checks: a gate over the application folder,
 * then a named mutex keyed by the output folder. Returns 2 when either is held elsewhere, 0 after
 * a normal run or when AppUpdate.Startup reports it handled startup, and 1 after logging and
 * showing a startup exception.
 */
using System.Security.Principal;

namespace BelneRio;

static class Program {
  [STAThread]
  static int Main(string[] args) {
    ApplicationConfiguration.Initialize();
    try {
      var options = Options.Load(args);
      // One process at a time holds the update gate, independent of the output folder.
      using var updateGate = AppUpdate.Enter(AppContext.BaseDirectory);
      if (updateGate is null) {
        if (options.DiagnosticSeconds == 0) MessageBox.Show("BelneRio is already running or finishing an update.", "BelneRio");
        return 2;
      }
      // Diagnostic runs skip update handling at startup and every message box except the failure
      // one.
      if (options.DiagnosticSeconds == 0 && AppUpdate.Startup(AppContext.BaseDirectory, options.OutputDirectory, options.Minimized)) return 0;
      // Two feeders cannot share one output folder.
      var instanceKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(
        System.Text.Encoding.UTF8.GetBytes(Path.TrimEndingDirectorySeparator(options.OutputDirectory).ToUpperInvariant())));
      // Uppercasing and trimming a trailing separator before hashing makes C:\Out\ and c:\out name
      // the same mutex.
      using var instance = new Mutex(true, @"Local\BelneRio-" + instanceKey, out bool createdNew);
      if (!createdNew) {
        if (options.DiagnosticSeconds == 0)
          MessageBox.Show("BelneRio is already running for this output folder. Restore its window from the taskbar.", "BelneRio");
        return 2;
      }
      using var form = new FeederForm(options);
      Application.Run(form);
      return 0;
    } catch (Exception error) {
      Log.Write("Startup failed: " + error);
      MessageBox.Show(error.Message, "BelneRio could not start", MessageBoxButtons.OK, MessageBoxIcon.Error);
      return 1;
    }
  }
}
