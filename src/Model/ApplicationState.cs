/*
 * Launcher phases; UpdateManager passes several of them to ApplicationManager.ChangeState.
 */
namespace ForkLauncher.Logic.Model;

public enum ApplicationState
{
    Startup,
    WebRetrieval,
    LauncherOutdated,
    WaitingForFork,
    VersionCheck,
    ForkUpdate,
    ForkStart,
    Exit
}
