/*
 * Prints each state change and whole-percent progress to the console, then runs startup. The data
 * fetch and version check run only if the launcher version check passes.
 */
using ForkLauncher.Logic.Manager;
using ForkLauncher.Logic.Model;

var viewModel = ApplicationManager.Instance.MainViewModel;
viewModel.StateChanged += state => Console.WriteLine("State: " + state);
viewModel.DownloadProgress = new ConsoleProgress("Download");
viewModel.InstallProgress = new ConsoleProgress("Install");

await ApplicationManager.Instance.ChangeState(ApplicationState.Startup);
if (await UpdateManager.Instance.LauncherVersionCheck())
{
    await UpdateManager.Instance.RetrieveNewData();
    await UpdateManager.Instance.VersionCheck();
}

internal class ConsoleProgress(string label) : IProgress<double>
{
    private int shown = -1;

    public void Report(double value)
    {
        // Prints only when the integer percent changes, so 12.1 followed by 12.9 prints once.
        if ((int) value == shown) return;
        shown = (int) value;
        Console.WriteLine($"{label}: {shown}%");
    }
}
