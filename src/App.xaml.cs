/*
 * Starts the WPF app with a tray icon instead of relying only on the window. OnStartup builds one
 * MainViewModel and one MainWindow bound to it, adds a tray icon whose menu and double-click show
 * that same window, and shows the window unless the process was started with --autostart.
 * Initialization of the view model then runs in the background while startup returns.
 * UpdateTrayIcon and ShowNotification let other code change the tray while the app runs, and
 * OnExit cleans up the view model and removes the icon.
 */
using System.Windows;
using BunkerVPN.ViewModels;
using Forms = System.Windows.Forms;

namespace BunkerVPN
{
    public partial class App : Application
    {
        private MainViewModel? _viewModel;
        private MainWindow? _window;
        private Forms.NotifyIcon? _trayIcon;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            _viewModel = new MainViewModel();
            // The window is created even when it starts hidden, so the tray's Open item and
            // double-click have a window to show later.
            _window = new MainWindow { DataContext = _viewModel };

            var menu = new Forms.ContextMenuStrip();
            menu.Items.Add("Открыть", null, (s, a) => ShowWindow());
            // Shutdown raises OnExit, so leaving from the tray still cleans up the view model.
            menu.Items.Add("Выход", null, (s, a) => Shutdown());
            _trayIcon = new Forms.NotifyIcon
            {
                Icon = System.Drawing.SystemIcons.Application,
                Text = "BunkerVPN",
                ContextMenuStrip = menu,
                Visible = true
            };
            _trayIcon.DoubleClick += (s, a) => ShowWindow();

            // AutoStartManager writes --autostart into the Run entry: then the program starts in the tray
            if (!e.Args.Contains("--autostart")) _window.Show();

            // Not awaited: OnStartup returns at once and the window stays responsive while
            // InitializeAsync runs.
            _ = _viewModel.InitializeAsync();
        }

        private void ShowWindow()
        {
            _window?.Show();
            // Show alone does not bring an already open window in front of others; Activate does.
            _window?.Activate();
        }

        public void UpdateTrayIcon(bool connected, string serverName)
        {
            if (_trayIcon == null) return;
            // The Shield icon marks a connected state and the Application icon marks a
            // disconnected one.
            _trayIcon.Icon = connected ? System.Drawing.SystemIcons.Shield : System.Drawing.SystemIcons.Application;
            string text = connected ? $"BunkerVPN: {serverName}" : "BunkerVPN";
            // The tray tooltip takes at most 127 characters
            _trayIcon.Text = text.Length > 127 ? text[..127] : text;
        }

        public void ShowNotification(string title, string text)
        {
            _trayIcon?.ShowBalloonTip(3000, title, text, Forms.ToolTipIcon.Info);
        }

        protected override void OnExit(ExitEventArgs e)
        {
            _viewModel?.CleanUp();
            // Disposing the NotifyIcon takes it out of the notification area, so no stale icon
            // remains after exit.
            _trayIcon?.Dispose();
            base.OnExit(e);
        }
    }
}
