/*
 * Passes the command-line arguments to AppUpdate.Helper and returns its exit code; an escaping
 * exception is appended to updater.log under local application data and yields exit code 1.
 */
using System;
using System.IO;

internal static class UpdaterProgram
{
    private static int Main(string[] args)
    {
        try
        {
            return AppUpdate.Helper(args);
        }
        catch (Exception ex)
        {
            string logDirectory = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MIRINOR Stream Feeder");

            // Logging failures are swallowed so the process still exits with 1.
            try
            {
                Directory.CreateDirectory(logDirectory);
                File.AppendAllText(
                    Path.Combine(logDirectory, "updater.log"),
                    $"{DateTimeOffset.Now:O} {ex}\n");
            }
            catch
            {
            }

            return 1;
        }
    }
}
