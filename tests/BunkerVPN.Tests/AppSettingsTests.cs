/*
 * Round-trips AppSettings through the real settings file. The test deletes the file, checks the
 * defaults Load builds, changes three values, saves, reloads, and deletes the file again.
 */
using System.IO;
using BunkerVPN.Models;
using BunkerVPN.Services;
using Xunit;

namespace BunkerVPN.Tests
{
    public class AppSettingsTests
    {
        [Fact]
        public void Load_GivesDefaultsWithoutAFile_AndWhatSaveWrote()
        {
            // AppSettings does not expose its path, so the test rebuilds it; this must stay equal
            // to SettingsPath.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BunkerVPN", "settings.json");
            if (File.Exists(path)) File.Delete(path);

            var defaults = AppSettings.Load();
            Assert.Equal("SystemProxy", defaults.VpnMode);
            Assert.True(defaults.BypassRussianSites);
            Assert.Equal("1.1.1.1", defaults.PrimaryDns);
            Assert.Equal(SubscriptionService.DefaultFeeds[0].Url, defaults.SelectedFeedUrl);
            Assert.True(defaults.AutoSortByPing);
            Assert.False(defaults.AutoConnectOnStartup);

            defaults.VpnMode = "TUN";
            defaults.LastSelectedServerId = "abc123";
            defaults.AutoSortByPing = false;
            defaults.Save();
            var loaded = AppSettings.Load();
            // The file is removed before the asserts, so a failing assert does not leave it behind
            // for the next run.
            File.Delete(path);

            Assert.Equal("TUN", loaded.VpnMode);
            Assert.Equal("abc123", loaded.LastSelectedServerId);
            Assert.False(loaded.AutoSortByPing);
        }
    }
}
