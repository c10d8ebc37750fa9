/*
 * Holds the launcher state and the progress sinks. Setting State always raises StateChanged, even
 * when the value is unchanged.
 */
using ForkLauncher.Logic.Model;

namespace ForkLauncher.Logic.ViewModel;

public class MainViewModel
{
    private ApplicationState state;

    public event Action<ApplicationState> StateChanged;

    public ApplicationState State
    {
        get => state;
        set
        {
            state = value;
            StateChanged?.Invoke(value);
        }
    }

    public IProgress<double> DownloadProgress { get; set; }
    public IProgress<double> InstallProgress { get; set; }
}
