/*
 * Window code-behind that forwards each button and checkbox to a MainViewModel method or to
 * AutoStartManager. The DataContext must already be a MainViewModel before any handler fires,
 * which App ensures by setting it when it creates the window. Choosing a feed saves it to the
 * settings file before reloading the server list.
 */
using System.Windows;
using System.Windows.Controls;
using BunkerVPN.Services;
using BunkerVPN.ViewModels;

namespace BunkerVPN
{
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            // The checkbox starts from what AutoStartManager reports, not from a value in
            // settings.json.
            AutoStartBox.IsChecked = AutoStartManager.IsAutoStartEnabled();
        }

        /// <summary>
        /// The cast throws if DataContext is anything other than a MainViewModel.
        /// </summary>
        private MainViewModel ViewModel => (MainViewModel)DataContext;

        private async void Connect_Click(object sender, RoutedEventArgs e) => await ViewModel.ToggleConnectionAsync();
        private async void UrlTest_Click(object sender, RoutedEventArgs e) => await ViewModel.RunUrlTestAsync();
        private void GameBooster_Click(object sender, RoutedEventArgs e) => ViewModel.ToggleGameBooster();
        private async void Refresh_Click(object sender, RoutedEventArgs e) => await ViewModel.RefreshServersAsync();
        private async void Ping_Click(object sender, RoutedEventArgs e) => await ViewModel.PingAllServersAsync();
        /// <summary>
        /// silent: false makes this a manual check, so a failed check is shown to the user.
        /// </summary>
        private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await ViewModel.CheckForUpdatesAsync(silent: false);
        private async void InstallUpdate_Click(object sender, RoutedEventArgs e) => await ViewModel.DownloadAndApplyUpdateAsync();
        /// <summary>
        /// IsChecked is a nullable bool; the comparison turns null into false.
        /// </summary>
        private void AutoStart_Click(object sender, RoutedEventArgs e) => AutoStartManager.SetAutoStart(AutoStartBox.IsChecked == true);

        private async void Feed_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Returns when the selection is cleared (SelectedItem is null) or the item is not a
            // feed.
            if (((ListBox)sender).SelectedItem is not BunkerFeedItem feed) return;
            ViewModel.Settings.SelectedFeedUrl = feed.Url;
            // Saved before the refresh, so the chosen feed is kept on the next start even if the
            // refresh fails.
            ViewModel.Settings.Save();
            await ViewModel.RefreshServersAsync();
        }
    }
}
