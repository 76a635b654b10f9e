/*
 * Handles the update flow in three steps. First it reads a JSON manifest and marks HasUpdate when
 * its LatestVersion is newer than CurrentVersion. Then it streams the installer from a URL into
 * the temp folder, reporting whole percents. Finally it starts the installer and shuts the WPF
 * application down. Each step's result feeds the next: the manifest gives a download URL, and the
 * download returns a path to launch. One static HttpClient serves every instance and both
 * requests.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace BunkerVPN.Services
{
    public class UpdateService
    {
        public const string CurrentVersion = "1.0.0";
        private const string DefaultManifestUrl = "https://subs.example/pc/version.json";

        /// <summary>
        /// The client is static and shared; its ten-minute timeout applies to the manifest request
        /// as well as the download.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromMinutes(10)
        };

        private readonly string _manifestUrl;

        public UpdateService(string manifestUrl = DefaultManifestUrl)
        {
            _manifestUrl = manifestUrl;
        }

        // Network and HTTP errors propagate: MainViewModel shows them on a manual check
        public async Task<UpdateInfo> CheckForUpdatesAsync()
        {
            string json = await HttpClient.GetStringAsync(_manifestUrl);
            var info = JsonSerializer.Deserialize<UpdateInfo>(json) ?? new UpdateInfo();
            // A leading v or V is ignored. For example, "v1.2.0" parses to 1.2.0, which is greater
            // than 1.0.0, so HasUpdate is true; an unparseable version gives false.
            info.HasUpdate = Version.TryParse(info.LatestVersion.TrimStart('v', 'V'), out var latest)
                && latest > Version.Parse(CurrentVersion);
            return info;
        }

        // Downloads the installer into the temp folder and returns its path
        public async Task<string> DownloadUpdateAsync(string url, IProgress<int> progress)
        {
            // The name comes from the URL path: …/BunkerVPN-Setup.exe becomes
            // %TEMP%\BunkerVPN-Setup.exe. File.Create overwrites an earlier download with the same
            // name.
            string path = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));

            // ResponseHeadersRead returns once the headers arrive, so the body is streamed to disk
            // rather than buffered in memory.
            using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // This is null when the server sends no Content-Length; then no intermediate percent
            // is reported, only the final 100.
            long? total = response.Content.Headers.ContentLength;

            await using (var source = await response.Content.ReadAsStreamAsync())
            await using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read, lastPercent = -1;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    // The lifted comparison is false when total is null.
                    if (total > 0)
                    {
                        // Multiplying the long before dividing keeps whole percents. For example,
                        // 81920 of 300000 bytes gives 27. A value is reported only when it
                        // changes.
                        int percent = (int)(done * 100 / total.Value);
                        if (percent != lastPercent) progress.Report(lastPercent = percent);
                    }
                }
            }

            // Reported after both streams are closed, so 100 means the file is complete, whether
            // or not a length was known.
            progress.Report(100);
            return path;
        }

        // The App's exit stops the core and clears the system proxy before the installer replaces the files
        public void LaunchInstallerAndExit(string path)
        {
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
            // Shutdown raises App.OnExit, which runs the view model's cleanup before the installer
            // takes over.
            System.Windows.Application.Current.Shutdown();
        }
    }
}
