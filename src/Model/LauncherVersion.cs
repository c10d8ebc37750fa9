/*
 * Orders versions by Major, then Minor, then Patch through tuple comparison; a null other throws.
 */
namespace ForkLauncher.Logic.Model;

public class LauncherVersion : IComparable<LauncherVersion>
{
    public int Major { get; set; }
    public int Minor { get; set; }
    public int Patch { get; set; }

    public int CompareTo(LauncherVersion other) => (Major, Minor, Patch).CompareTo((other.Major, other.Minor, other.Patch));
}
