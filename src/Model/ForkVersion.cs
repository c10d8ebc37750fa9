/*
 * Describes one Fork release. Equality and hashing use only the four version numbers, so versions
 * differing only in Md5 compare equal.
 */
namespace ForkLauncher.Logic.Model;

public class ForkVersion
{
    public int Major { get; set; }
    public int Minor { get; set; }
    public int Patch { get; set; }
    public int Beta { get; set; }
    public string Md5 { get; set; }

    public override bool Equals(object obj) =>
        obj is ForkVersion other && (Major, Minor, Patch, Beta) == (other.Major, other.Minor, other.Patch, other.Beta);

    public override int GetHashCode() => HashCode.Combine(Major, Minor, Patch, Beta);
}
