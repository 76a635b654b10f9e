/*
 * Holds the result of an update check: whether an update exists, its version, download link and
 * release notes.
 */
using System.Net.Http;
using System.Text.Json;

namespace BunkerVPN.Services
{
    public class UpdateInfo
    {
        public bool HasUpdate { get; set; }
        public string LatestVersion { get; set; } = "";
        public string DownloadUrl { get; set; } = "";
        public string ReleaseNotes { get; set; } = "";
    }
}
