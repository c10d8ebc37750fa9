/*
 * Holds one process-wide manager, created lazily under a lock, which owns the view model whose
 * State drives the output. StartFork moves to ForkStart, launches Fork.exe from the
 * application-data bin folder, logs a start failure instead of throwing, and ends in Exit either
 * way.
 */
using System.Diagnostics;
using ForkLauncher.Logic.Helper;
using ForkLauncher.Logic.Model;
using ForkLauncher.Logic.ViewModel;

namespace ForkLauncher.Logic.Manager;

public class ApplicationManager
{
    private static readonly object amLock = new();
    private static ApplicationManager instance;

    public static ApplicationManager Instance
    {
        get
        {
            lock (amLock)
            {
                if (instance == null) instance = new ApplicationManager();

                return instance;
            }
        }
    }

    private ApplicationManager()
    {
    }

    public MainViewModel MainViewModel { get; } = new();

    /// <summary>
    /// The state is set synchronously, so StateChanged handlers have run before the
    /// already-completed task is returned.
    /// </summary>
    public Task ChangeState(ApplicationState state)
    {
        MainViewModel.State = state;
        return Task.CompletedTask;
    }

    public async Task StartFork()
    {
        await ChangeState(ApplicationState.ForkStart);
        var binPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "bin");
        try
        {
            Process.Start(new ProcessStartInfo(Path.Combine(binPath, "Fork.exe")) {WorkingDirectory = binPath});
        }
        catch (Exception e)
        {
            Logger.Log("Could not start Fork: " + e.Message);
        }

        await ChangeState(ApplicationState.Exit);
    }
}
