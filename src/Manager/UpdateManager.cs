/*
 * Manages updates of the Fork install under ApplicationData/Fork/bin and then starts Fork through
 * ApplicationManager. RetrieveNewData fetches the version list, matches the installed Fork.dll
 * against it, reads the beta preference from settings.json and fetches the latest version.
 * VersionCheck relies on those properties: it waits for a running Fork from this install to exit
 * and checks the installed folder against its known MD5. When the installed version is not the
 * latest, it downloads and extracts a zip. Each phase is reported through
 * ApplicationManager.ChangeState.
 */
using System.Diagnostics;
using System.IO.Compression;
using ForkLauncher.Logic.Controller;
using ForkLauncher.Logic.Helper;
using ForkLauncher.Logic.Model;
using Newtonsoft.Json;

namespace ForkLauncher.Logic.Manager;

public class UpdateManager
{
    /// <summary>
    /// Guards the lazy creation of the single instance.
    /// </summary>
    private static readonly object umLock = new();
    private static UpdateManager instance;
    private List<ForkVersion> forkVersions;
    /// <summary>
    /// Stays false unless settings.json sets UseBetaVersions, and is passed to both the
    /// latest-version lookup and the download.
    /// </summary>
    private bool useBeta = false;

    public static UpdateManager Instance
    {
        get
        {
            lock (umLock)
            {
                if (instance == null) instance = new UpdateManager();

                return instance;
            }
        }
    }

    private UpdateManager()
    {
    }

    public ForkVersion CurrentForkVersion { get; private set; }
    public ForkVersion LatestForkVersion { get; private set; }

    public async Task VersionCheck()
    {
        var processes = Process.GetProcessesByName("Fork");
        
        if (processes.Length > 0)
        {
            var myForkPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "bin", "Fork.exe");
            foreach (var process in processes)
                try
                {
                    // Only a Fork started from this install's bin folder blocks the update.
                    // Reading MainModule can throw for some processes, so the catch below logs the
                    // error and moves on to the next process.
                    if (process.MainModule.FileName.Equals(myForkPath))
                    {
                        await ApplicationManager.Instance.ChangeState(ApplicationState.WaitingForFork);
                        await Task.Delay(1000);
                        
                        if (!process.HasExited)
                            await Task.Run(() => { process.WaitForExit(); });

                        break;
                    }
                }
                catch (Exception e)
                {
                    Logger.Log(e.Message + "\n" + e.StackTrace);
                }
        }
        
        var binPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "bin");
        
        await ApplicationManager.Instance.ChangeState(ApplicationState.VersionCheck);

        // When no latest version is known, for example because RetrieveNewData was not run or the
        // API gave nothing, the installed Fork is started unchanged.
        if (LatestForkVersion == null)
        {
            await ApplicationManager.Instance.StartFork();
            return;
        }

        // Stays "0" when no installed version is known or the integrity check fails. Otherwise it
        // holds the verified folder hash, and that value is passed to DownloadFork.
        var md5 = "0";
        if (CurrentForkVersion != null && CurrentForkVersion.Equals(LatestForkVersion))
        {
        }
        else
        {
            if (CurrentForkVersion != null)
            {
                // A folder hash that differs from the known hash for the installed version causes
                // bin to be wiped, so extraction starts from an empty folder.
                md5 = Md5Creator.CreateMd5ForFolder(binPath);
                if (!md5.Equals(CurrentForkVersion.Md5))
                {
                    Console.WriteLine("Fork did not pass integrity check! Reinstalling....");
                    md5 = "0";
                    Directory.Delete(binPath, true);
                    Directory.CreateDirectory(binPath);
                }
            }

            await ApplicationManager.Instance.ChangeState(ApplicationState.ForkUpdate);
            
            var tmpDir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "tmp"));
            tmpDir.Create();

            FileInfo zipFile;
            try
            {
                // If the download throws or leaves no file, the error is logged and the existing
                // install is started instead.
                zipFile = await new APIController().DownloadFork(md5, ApplicationManager.Instance.MainViewModel.DownloadProgress, useBeta);
                if (!zipFile.Exists)
                    throw new Exception("Downloaded File does not exist: " + zipFile.FullName);
            }
            catch (Exception e)
            {
                Logger.Log(e.Message + "\n" + e.StackTrace);
                await ApplicationManager.Instance.StartFork();
                return;
            }

            using (var zip = ZipFile.OpenRead(zipFile.FullName))
            {
                var installProgress = ApplicationManager.Instance.MainViewModel.InstallProgress;
                var files = zip.Entries.Count;
                var installed = 0;
                var binRoot = Path.GetFullPath(binPath);
                // The trailing separator keeps the StartsWith check from accepting sibling
                // folders. For example, the entry "../bin2/x" resolves to ".../Fork/bin2/x", which
                // does not start with ".../Fork/bin/".
                if (!binRoot.EndsWith(Path.DirectorySeparatorChar)) binRoot += Path.DirectorySeparatorChar;
                // Each entry is extracted inside Task.Run, but the tasks are awaited one after
                // another, so entries run in order and the installed counter is never updated by
                // two tasks at once.
                foreach (var zipEntry in zip.Entries)
                    await Task.Run(() =>
                    {
                        var destination = Path.GetFullPath(Path.Combine(binRoot, zipEntry.FullName));
                        if (!destination.StartsWith(binRoot, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Archive entry points outside of the target directory: " + zipEntry.FullName);

                        var lastSlash = zipEntry.FullName.LastIndexOf("/", StringComparison.Ordinal);
                        // Zip entry names use '/' as the separator. Parent folders are created
                        // before extraction, because ExtractToFile does not create them.
                        if (lastSlash > 0) new DirectoryInfo(Path.Combine(binPath, zipEntry.FullName.Substring(0, lastSlash))).Create();
                        // Directory entries end in '/' and have an empty Name, so only their
                        // folder is created.
                        if (zipEntry.Name.Length > 0) zipEntry.ExtractToFile(destination, true);

                        installed++;
                        // Reports a percentage: for example, 50 of 200 entries gives 25.0.
                        installProgress?.Report(installed * 100.0 / files);
                    });
            }

            zipFile.Delete();
            tmpDir.Delete(true);
        }

        await ApplicationManager.Instance.StartFork();
    }

    /// <summary>
    /// Returns false only when the launcher is older than the latest published version. If either
    /// version cannot be found, it returns true so that startup continues.
    /// </summary>
    public async Task<bool> LauncherVersionCheck()
    {
        var myVersion = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        if (myVersion == null)
        {
            Logger.Log("Could not find current version of Launcher");
            return true;
        }
        // The assembly's Build number serves as the patch number.
        var currentVersion = new LauncherVersion {Major = myVersion.Major, Minor = myVersion.Minor, Patch = myVersion.Build};
        var latestVersion = await new APIController().GetLatestLauncherVersion();
        if (latestVersion == null)
        {
            Logger.Log("Could not find latest version of Launcher (api.launcher-service.example is probably offline)");
            return true;
        }

        if (currentVersion.CompareTo(latestVersion) < 0)
        {
            await ApplicationManager.Instance.ChangeState(ApplicationState.LauncherOutdated);
            return false;
        }

        return true;
    }

    public async Task RetrieveNewData()
    {
        var apiController = new APIController();
        await ApplicationManager.Instance.ChangeState(ApplicationState.WebRetrieval);
        // The list must be loaded before GetCurrentForkVersion, which returns null without it.
        forkVersions = await apiController.GetForkVersions(true);
        CurrentForkVersion = GetCurrentForkVersion();

        var settings = new FileInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "persistence", "settings.json"));
        if (settings.Exists)
        {
            try
            {
                // Any read or parse failure is ignored, and useBeta keeps its current value.
                dynamic obj = JsonConvert.DeserializeObject(await File.ReadAllTextAsync(settings.FullName));
                if (obj != null && obj.UseBetaVersions != null) useBeta = obj.UseBetaVersions;
            }
            catch
            {
            }
        }

        LatestForkVersion = await apiController.GetLatestForkVersion(useBeta);
    }

    private ForkVersion GetCurrentForkVersion()
    {
        var dir = new DirectoryInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "bin"));
        if (!dir.Exists) dir.Create();
        var file = new FileInfo(Path.Combine(dir.FullName, "Fork.dll"));
        if (!file.Exists) return null;

        var fileVersion = FileVersionInfo.GetVersionInfo(file.FullName);
        if (forkVersions == null) return null;
        foreach (var forkVersion in forkVersions)
            if (forkVersion.Major == fileVersion.FileMajorPart &&
                forkVersion.Minor == fileVersion.FileMinorPart &&
                forkVersion.Patch == fileVersion.FileBuildPart &&
                forkVersion.Beta == fileVersion.FilePrivatePart)
                return forkVersion;

        return null;
    }
}
