/*
 * Tests UpdateService against a local server. The manifest tests cover a newer version with a v
 * prefix, an equal version, and a missing path. The download test checks that the saved file
 * matches the served bytes byte for byte and that the last progress report is 100.
 */
using System.IO;
using System.Net.Http;
using System.Text;
using BunkerVPN.Services;
using Xunit;

namespace BunkerVPN.Tests
{
    public class UpdateServiceTests
    {
        /// <summary>
        /// Property names match UpdateInfo's, since the default deserializer matches names exactly.
        /// </summary>
        private static byte[] Manifest(string version) =>
            Encoding.UTF8.GetBytes($"{{\"LatestVersion\":\"{version}\",\"DownloadUrl\":\"http://127.0.0.1/BunkerVPN-Setup.exe\",\"ReleaseNotes\":\"notes\"}}");

        [Fact]
        public async Task Check_ComparesTheManifestVersion()
        {
            // "v1.2.0" exercises the v prefix; CurrentVersion itself must not count as an update.
            using var server = new LocalHttpServer(new() { ["/new.json"] = Manifest("v1.2.0"), ["/same.json"] = Manifest(UpdateService.CurrentVersion) });

            var newer = await new UpdateService(server.Url + "new.json").CheckForUpdatesAsync();
            var same = await new UpdateService(server.Url + "same.json").CheckForUpdatesAsync();

            Assert.True(newer.HasUpdate);
            Assert.Equal("http://127.0.0.1/BunkerVPN-Setup.exe", newer.DownloadUrl);
            Assert.Equal("notes", newer.ReleaseNotes);
            Assert.False(same.HasUpdate);
            // The missing path gets a 404, and GetStringAsync throws HttpRequestException, which
            // CheckForUpdatesAsync lets propagate.
            await Assert.ThrowsAsync<HttpRequestException>(() => new UpdateService(server.Url + "missing.json").CheckForUpdatesAsync());
        }

        [Fact]
        public async Task Download_SavesTheServedFile_AndReports100Last()
        {
            // 300000 bytes fill several 81920-byte reads, so more than one percent is reported
            // before the final 100.
            var installer = Enumerable.Range(0, 300_000).Select(i => (byte)i).ToArray();
            using var server = new LocalHttpServer(new() { ["/BunkerVPN-Setup-test.exe"] = installer });
            var reported = new List<int>();

            string path = await new UpdateService().DownloadUpdateAsync(server.Url + "BunkerVPN-Setup-test.exe", new SyncProgress(reported.Add));

            // The saved file takes the last segment of the URL path as its name.
            Assert.Equal("BunkerVPN-Setup-test.exe", Path.GetFileName(path));
            Assert.Equal(installer, await File.ReadAllBytesAsync(path));
            Assert.Equal(100, reported.Last());
            File.Delete(path);
        }

        // Progress<T> posts to the thread pool here; this one reports in order on the caller's thread
        private sealed class SyncProgress(Action<int> report) : IProgress<int>
        {
            public void Report(int value) => report(value);
        }
    }
}
