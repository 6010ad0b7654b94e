using System.Collections.Concurrent;

namespace BelneRio.Tests;

/// <summary>
/// Keeps the log, settings and window placement of every test in a folder of its own, and runs
/// all Windows Forms work on one thread, as Mono's Windows Forms expects.
/// </summary>
static class TestEnvironment
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "belnerio-tests-" + Guid.NewGuid().ToString("N"));
    /// <summary>Nothing listens here, so reference lookups fail at once.</summary>
    public static readonly string ReferenceUrl = "http://127.0.0.1:9/api/GetGliderReference.php";
    public static readonly string NoSimulator = Path.Combine(Root, "no-simulator.json");
    static readonly BlockingCollection<Action> work = new();

    // A static constructor, so the runtime runs it once, and before any test reads these paths.
    static TestEnvironment()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, "data"));
        Environment.SetEnvironmentVariable("SIMCONNECT_STANDIN", NoSimulator);
        Environment.SetEnvironmentVariable("BELNERIO_REFERENCE_URL", ReferenceUrl);
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    /// <summary>Where the program keeps its log, settings and window placement.</summary>
    public static string DataFolder => Path.GetDirectoryName(Log.FilePath)!;
    public static string LogPath => Log.FilePath;

    public static string Folder(string name) => Directory.CreateDirectory(Path.Combine(Root, name + "-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>Runs the action on the Windows Forms thread and rethrows what it throws.</summary>
    public static void OnUiThread(Action action)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        work.Add(() => { try { action(); } catch (Exception error) { failure = error; } finally { done.Set(); } });
        done.Wait();
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Pumps messages until the condition holds, failing after the timeout.</summary>
    public static void PumpUntil(Func<bool> condition, int seconds = 10)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "Timed out waiting for the window.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
