/*
 * Holds the user's options and stores them as indented JSON under the roaming application data
 * folder. The property initializers are the defaults: Load builds them when there is no file, the
 * file cannot be read or parsed, or it holds JSON null. When the file lacks some properties, the
 * deserializer keeps those initial values. Save creates the folder first, and both methods swallow
 * every exception.
 */
using System.IO;
using System.Text.Json;
using BunkerVPN.Services;

namespace BunkerVPN.Models
{
    public class AppSettings
    {
        /// <summary>
        /// The path is per user; the settings test rebuilds the same path to delete the file.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "BunkerVPN",
            "settings.json");

        // "SystemProxy" or "TUN"; TUN needs administrator rights.
        public string VpnMode { get; set; } = "SystemProxy";
        public bool GameBoosterMode { get; set; } = false;
        public bool BypassRussianSites { get; set; } = true;
        public string PrimaryDns { get; set; } = "1.1.1.1";
        public string SecondaryDns { get; set; } = "8.8.8.8";
        public string LastSelectedServerId { get; set; } = "";
        public string CustomSubscriptionUrl { get; set; } = "";
        /// <summary>
        /// Read on each construction, so every new AppSettings starts with the first default feed.
        /// </summary>
        public string SelectedFeedUrl { get; set; } = SubscriptionService.DefaultFeeds[0].Url;
        public bool AutoSortByPing { get; set; } = true;
        public bool AutoConnectOnStartup { get; set; } = false;
        public bool AutoCheckUpdates { get; set; } = true;

        // Load settings, or the defaults when the file is missing or unreadable
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    // Deserialize returns null for the JSON literal null, which is why there is a
                    // fallback here.
                    return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(SettingsPath)) ?? new AppSettings();
                }
            }
            catch { }
            return new AppSettings();
        }

        public void Save()
        {
            try
            {
                // CreateDirectory does nothing when the folder already exists, so Save can run on
                // every change.
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
                File.WriteAllText(SettingsPath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch { }
        }
    }
}
