// Stand-in for the launcher's update API, which can't be had here. Settings: "releases", a folder with one
// subfolder per release named Major.Minor.Patch.Beta (Beta 0 is stable), and "launcher", the latest launcher version.
using System.IO.Compression;
using ForkLauncher.Logic.Helper;
using ForkLauncher.Logic.Model;

var app = WebApplication.Create(args);
var launcher = Version.Parse(app.Configuration["launcher"]);

IEnumerable<(Version Number, string Folder)> Releases(bool beta) =>
    Directory.GetDirectories(app.Configuration["releases"])
        .Select(folder => (Number: Version.Parse(Path.GetFileName(folder)), Folder: folder))
        .Where(release => beta || release.Number.Revision == 0)
        .OrderBy(release => release.Number);

ForkVersion Describe((Version Number, string Folder) release) => new()
{
    Major = release.Number.Major, Minor = release.Number.Minor, Patch = release.Number.Build,
    Beta = release.Number.Revision, Md5 = Md5Creator.CreateMd5ForFolder(release.Folder)
};

app.MapGet("/launcher/latest", () => new LauncherVersion {Major = launcher.Major, Minor = launcher.Minor, Patch = launcher.Build});
app.MapGet("/fork/versions", (bool beta) => Releases(beta).Select(Describe));
app.MapGet("/fork/latest", (bool beta) => Releases(beta).TakeLast(1).Select(Describe).FirstOrDefault());
// md5 names the installed files; the stand-in always sends the whole release.
app.MapGet("/fork/download", (string md5, bool beta) =>
{
    var zip = new MemoryStream();
    ZipFile.CreateFromDirectory(Releases(beta).Last().Folder, zip);
    return Results.File(zip.ToArray(), "application/zip", "Fork.zip");
});

app.Run();
