/*
 * Appends timestamped lines to Fork/logs/launcher.log under application data, creating the folder
 * on each call and serializing writes with a lock.
 */
namespace ForkLauncher.Logic.Helper;

public static class Logger
{
    private static readonly object logLock = new();

    public static void Log(string message)
    {
        var dir = Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "logs"));
        lock (logLock)
            File.AppendAllText(Path.Combine(dir.FullName, "launcher.log"), $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\n");
    }
}
