/*
 * Appends a timestamped line to a startup log, by default under the integration root unless an
 * environment variable names another file; write failures are swallowed and never reach the
 * caller.
 */
using System.IO;
using System.Windows;

namespace TordaLio;

internal static class StartupTrace
{
    public static void Mark(string message)
    {
        var trace = Environment.GetEnvironmentVariable("HOSTER_STARTUP_TRACE");
        if (string.IsNullOrEmpty(trace))
            trace = Path.Combine(IntegrationPaths.Root, "TordaLio", "startup-report.txt");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(trace))!);
            File.AppendAllText(trace, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {message}\n");
        }
        catch { }
    }

    public static void Failure(string context, Exception error) => Mark($"{context}: {error}");
}
