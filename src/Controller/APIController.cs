/*
 * Wraps the launcher's HTTP API. Metadata calls go through Get, which deserializes JSON and turns
 * any failure into a logged default. DownloadFork streams the release zip into the
 * application-data tmp folder and reports percent progress. All calls share one static HttpClient
 * and a base URL taken from FORK_LAUNCHER_API or a default.
 */
using ForkLauncher.Logic.Helper;
using ForkLauncher.Logic.Model;
using Newtonsoft.Json;

namespace ForkLauncher.Logic.Controller;

public class APIController
{
    private static readonly HttpClient client = new();
    /// <summary>
    /// Trailing slashes are trimmed so that joining with "/" yields a single separator.
    /// </summary>
    private readonly string baseUrl = (Environment.GetEnvironmentVariable("FORK_LAUNCHER_API") ?? "https://api.launcher-service.example/").TrimEnd('/');

    public Task<LauncherVersion> GetLatestLauncherVersion() => Get<LauncherVersion>("launcher/latest");

    public Task<List<ForkVersion>> GetForkVersions(bool includeBeta) => Get<List<ForkVersion>>("fork/versions?beta=" + includeBeta);

    public Task<ForkVersion> GetLatestForkVersion(bool beta) => Get<ForkVersion>("fork/latest?beta=" + beta);

    public async Task<FileInfo> DownloadFork(string md5, IProgress<double> progress, bool beta)
    {
        // File.Create does not create folders, so Fork/tmp must already exist.
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Fork", "tmp", "Fork.zip");
        using var response = await client.GetAsync($"{baseUrl}/fork/download?md5={md5}&beta={beta}", HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();
        var total = response.Content.Headers.ContentLength ?? 0;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(path))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                // Progress is reported only when Content-Length is known; for example, 40960 of
                // 81920 bytes gives 50.
                if (total > 0) progress?.Report(received * 100.0 / total);
            }
        }

        return new FileInfo(path);
    }

    private async Task<T> Get<T>(string path)
    {
        try
        {
            // Non-success status, network and JSON errors all land in the catch, so callers get
            // null for these reference types.
            return JsonConvert.DeserializeObject<T>(await client.GetStringAsync($"{baseUrl}/{path}"));
        }
        catch (Exception e)
        {
            Logger.Log($"API request {path} failed: {e.Message}");
            return default;
        }
    }
}
