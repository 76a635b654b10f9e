/*
 * Backs the main window with server lists, logs, connection state and update state, and raises
 * PropertyChanged for its computed texts and colours. InitializeAsync sets up startup: it shows
 * cached servers, refreshes from the subscription, can start pinging and auto-connect, and can
 * check for updates. ConnectAsync and Disconnect drive CoreManager, the duration timer and the
 * tray icon, and the CoreManager's log and exit events are passed to the UI dispatcher. Servers is
 * the master list, and FilteredServers is rebuilt from it by FilterServers whenever the search
 * text, the server list or the pings change. Settings is loaded once and saved when the game
 * booster mode or the selected server changes, and again in CleanUp.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

using BunkerVPN.Models;
using BunkerVPN.Services;

namespace BunkerVPN.ViewModels
{
    public class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// ConnectAsync starts it and Disconnect stops it, and the constructor subscribes to its
        /// LogReceived and CoreExited events.
        /// </summary>
        private readonly CoreManager _coreManager = new();
        private readonly SubscriptionService _subService = new();
        private readonly UpdateService _updateService = new();
        /// <summary>
        /// A DispatcherTimer ticks on the UI thread, so its handler can set DurationText directly.
        /// It runs only from a successful connect until Disconnect.
        /// </summary>
        private readonly DispatcherTimer _durationTimer = new();
        /// <summary>
        /// Set when a connection succeeds, and the timer measures elapsed time from it.
        /// </summary>
        private DateTime _connectionStartTime;

        /// <summary>
        /// Loaded once when the view model is created, and members read its flags on each use, so a
        /// changed flag takes effect on the next call that reads it.
        /// </summary>
        public AppSettings Settings { get; set; } = AppSettings.Load();

        // Состояние обновлений
        private bool _isUpdateAvailable = false;
        private string _updateVersion = "";
        private string _updateDownloadUrl = "";
        private int _updateDownloadProgress = 0;
        private bool _isDownloadingUpdate = false;
        /// <summary>
        /// A failed silent update check restores this same text.
        /// </summary>
        private string _updateCheckStatus = $"Текущая версия: v{UpdateService.CurrentVersion}";

        // Версия приложения для отображения на прелоадере
        public string AppVersionDisplay => $"PC v{UpdateService.CurrentVersion}";

        public bool IsUpdateAvailable { get => _isUpdateAvailable; set { _isUpdateAvailable = value; OnPropertyChanged(); } }
        public string UpdateVersion { get => _updateVersion; set { _updateVersion = value; OnPropertyChanged(); } }
        public string UpdateDownloadUrl { get => _updateDownloadUrl; set { _updateDownloadUrl = value; OnPropertyChanged(); } }
        public int UpdateDownloadProgress { get => _updateDownloadProgress; set { _updateDownloadProgress = value; OnPropertyChanged(); } }
        public bool IsDownloadingUpdate { get => _isDownloadingUpdate; set { _isDownloadingUpdate = value; OnPropertyChanged(); } }
        public string UpdateCheckStatus { get => _updateCheckStatus; set { _updateCheckStatus = value; OnPropertyChanged(); } }

        /// <summary>
        /// Holds the master list in subscription order, or in ping order after SortServersByPing,
        /// and SelectedServer is always chosen from it.
        /// </summary>
        public ObservableCollection<ServerNode> Servers { get; } = new();
        /// <summary>
        /// Bound for display, this collection is cleared and refilled by FilterServers instead of
        /// being edited item by item.
        /// </summary>
        public ObservableCollection<ServerNode> FilteredServers { get; } = new();

        public ObservableCollection<BunkerFeedItem> Feeds { get; } = new ObservableCollection<BunkerFeedItem>(SubscriptionService.DefaultFeeds);

        /// <summary>
        /// The constructor's log handler and the GameBoosterMode setter remove the oldest entry
        /// once the count passes 200.
        /// </summary>
        public ObservableCollection<string> Logs { get; } = new();

        private bool _isConnected = false;
        public bool IsConnected
        {
            get => _isConnected;
            // Raises notifications for the button text and background that read this flag.
            // StatusText, StatusColor and the service statuses are raised separately by
            // ConnectAsync, Disconnect and NotifyServiceStatusChanged.
            set
            {
                _isConnected = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(ConnectionButtonText));
                OnPropertyChanged(nameof(ConnectionButtonBackground));
            }
        }

        private bool _isConnecting = false;
        public bool IsConnecting
        {
            get => _isConnecting;
            // ConnectionButtonText is notified here because it switches to the cancel label while
            // an attempt runs.
            set
            {
                _isConnecting = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(StatusText));
                OnPropertyChanged(nameof(StatusColor));
                OnPropertyChanged(nameof(ConnectionButtonText));
            }
        }

        private bool _isRefreshing = false;
        /// <summary>
        /// Lets RefreshServersAsync return at once if a refresh is already running.
        /// </summary>
        public bool IsRefreshing { get => _isRefreshing; set { _isRefreshing = value; OnPropertyChanged(); } }

        private bool _isPinging = false;
        public bool IsPinging
        {
            get => _isPinging;
            set
            {
                // Guards PingAllServersAsync against overlapping runs and drives PingButtonText.
                _isPinging = value;
                OnPropertyChanged();
                OnPropertyChanged(nameof(PingButtonText));
            }
        }

        // --- Мониторинг туннеля и сервисов ---
        public string TunnelHealthStatus => IsConnected ? "🟢 Защита активна • Smart Bypass" : "⚪ Ожидание подключения";

        /// <summary>
        /// These status texts and colours are computed on each read from IsConnected, and
        /// DiscordStatusText also reads GameBoosterMode. Their change events come only from
        /// NotifyServiceStatusChanged, not from the IsConnected setter.
        /// </summary>
        public string YtStatusText => IsConnected ? "⚡ 4K 60fps • Разблокирован" : "Заблокирован ТСПУ";
        public string YtStatusColor => IsConnected ? "#00E676" : "#FF5252";

        public string DiscordStatusText => !IsConnected ? "Ожидание VPN" : (GameBoosterMode ? "🎮 Discord & Brawl • Turbo UDP" : "🎮 Voice & Chat • Full-Cone");
        public string DiscordStatusColor => IsConnected ? "#00E676" : "#8B949E";

        public string TgStatusText => IsConnected ? "✈️ Мгновенно • Direct SOS" : "Ожидание VPN";
        public string TgStatusColor => IsConnected ? "#00E676" : "#8B949E";

        public string AiStatusText => IsConnected ? "🤖 ChatGPT • Gemini OK" : "Ограничено в РФ";
        public string AiStatusColor => IsConnected ? "#00E676" : "#FF5252";

        public string WebStatusText => IsConnected ? "🛡️ В обход ТСПУ • Доступен" : "Заблокировано";
        public string WebStatusColor => IsConnected ? "#00E676" : "#FF5252";

        // --- Game Booster Mode ---
        public bool GameBoosterMode
        {
            // Stored in Settings rather than in a field, so the mode is written to disk by
            // Settings.Save and survives a restart.
            get => Settings.GameBoosterMode;
            set
            {
                // The equality check skips the save, the notifications and the log line when the
                // value does not change.
                if (Settings.GameBoosterMode != value)
                {
                    Settings.GameBoosterMode = value;
                    Settings.Save();
                    OnPropertyChanged();
                    OnPropertyChanged(nameof(GameBoosterBadgeText));
                    OnPropertyChanged(nameof(GameBoosterBadgeBackground));
                    OnPropertyChanged(nameof(GameBoosterBadgeBorder));
                    OnPropertyChanged(nameof(GameBoosterBadgeForeground));
                    OnPropertyChanged(nameof(GameBoosterDescText));
                    // DiscordStatusText is the only service status that reads GameBoosterMode, so
                    // it is refreshed here as well.
                    OnPropertyChanged(nameof(DiscordStatusText));
                    
                    // Логирование
                    try
                    {
                        // Invoke writes the log line on the UI thread that owns Logs. With no
                        // running Application nothing is logged, and dispatcher exceptions are
                        // swallowed so the saved setting still stands.
                        System.Windows.Application.Current?.Dispatcher?.Invoke(() =>
                        {
                            Logs.Add(value ? "🎮 Game Booster: ВКЛЮЧЕН (Full-Cone UDP • MTU 1340 • Bypass CS2/Dota/Steam)" : "🎮 Game Booster: ВЫКЛЮЧЕН");
                            if (Logs.Count > 200) Logs.RemoveAt(0);
                        });
                    }
                    catch { }
                }
            }
        }

        public string GameBoosterBadgeText => GameBoosterMode ? "🎮 GAME BOOSTER: ВКЛ" : "🎮 GAME BOOSTER: ВЫКЛ";
        public string GameBoosterBadgeBackground => GameBoosterMode ? "#132E22" : "#1A212E";
        public string GameBoosterBadgeBorder => GameBoosterMode ? "#00E676" : "#2E384D";
        public string GameBoosterBadgeForeground => GameBoosterMode ? "#00E676" : "#8B949E";

        public string GameBoosterDescText => GameBoosterMode 
            ? "⚡ Ускорение активно: Discord & Brawl Stars в туннеле, CS2/Dota и закачки Steam напрямую с мин. пингом"
            : "Нажмите для оптимизации сетевого стека под Discord Voice и онлайн-игры без потери пинга";

        public void ToggleGameBooster()
        {
            // Goes through the property setter, so the save, the notifications and the log entry
            // all happen.
            GameBoosterMode = !GameBoosterMode;
        }

        private string _urlTestResult = "URL Тест";
        public string UrlTestResult { get => _urlTestResult; set { _urlTestResult = value; OnPropertyChanged(); } }

        private bool _isTestingUrl = false;
        /// <summary>
        /// Makes RunUrlTestAsync return at once while a measurement is still running.
        /// </summary>
        public bool IsTestingUrl { get => _isTestingUrl; set { _isTestingUrl = value; OnPropertyChanged(); } }

        /// <summary>
        /// Called after each connect attempt and each disconnect, because the status properties
        /// have no notifications of their own.
        /// </summary>
        public void NotifyServiceStatusChanged()
        {
            OnPropertyChanged(nameof(TunnelHealthStatus));
            OnPropertyChanged(nameof(YtStatusText));
            OnPropertyChanged(nameof(YtStatusColor));
            OnPropertyChanged(nameof(DiscordStatusText));
            OnPropertyChanged(nameof(DiscordStatusColor));
            OnPropertyChanged(nameof(TgStatusText));
            OnPropertyChanged(nameof(TgStatusColor));
            OnPropertyChanged(nameof(AiStatusText));
            OnPropertyChanged(nameof(AiStatusColor));
            OnPropertyChanged(nameof(WebStatusText));
            OnPropertyChanged(nameof(WebStatusColor));
        }

        public string PingButtonText => IsPinging ? "Замер..." : "Пинг";

        /// <summary>
        /// Connecting takes priority over connected in the text, and it is computed from the flags.
        /// </summary>
        public string StatusText => IsConnecting ? "ПОДКЛЮЧЕНИЕ..." : (IsConnected ? "ЗАЩИЩЕНО" : "ОТКЛЮЧЕНО");

        /// <summary>
        /// Follows the same priority as StatusText: amber while connecting, then green when
        /// connected, then grey.
        /// </summary>
        public string StatusColor => IsConnecting ? "#FFB300" : (IsConnected ? "#00E676" : "#8E95A5");

        /// <summary>
        /// Example: not connected and connecting gives the cancel label, and ToggleConnectionAsync
        /// then calls Disconnect for that click.
        /// </summary>
        public string ConnectionButtonText => !IsConnected ? (IsConnecting ? "ОТМЕНА" : "ПОДКЛЮЧИТЬ") : "ОТКЛЮЧИТЬ";
        public string ConnectionButtonBackground => !IsConnected ? "#FF6D00" : "#FF5252";

        private string _durationText = "00:00:00";
        public string DurationText { get => _durationText; set { _durationText = value; OnPropertyChanged(); } }

        private ServerNode? _selectedServer;
        /// <summary>
        /// Every non-null assignment saves its Id as LastSelectedServerId, including automatic
        /// picks by SetServers, SortServersByPing and PingAllServersAsync. Assigning null leaves
        /// the saved id unchanged.
        /// </summary>
        public ServerNode? SelectedServer 
        { 
            get => _selectedServer;
            set
            {
                _selectedServer = value;
                OnPropertyChanged();
                if (value != null)
                {
                    Settings.LastSelectedServerId = value.Id;
                    Settings.Save();
                }
            }
        }

        private string _searchText = "";
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged();
                // Each keystroke refilters the whole Servers list straight away.
                FilterServers();
            }
        }

        public MainViewModel()
        {
            Logs.Add($"[+] BunkerVPN PC v{UpdateService.CurrentVersion} started");

            _durationTimer.Interval = TimeSpan.FromSeconds(1);
            _durationTimer.Tick += (s, e) =>
            {
                // Wall-clock difference with the whole hours, so 25:00:05 of uptime shows as 25:00:05.
                var diff = DateTime.Now - _connectionStartTime;
                // A TimeSpan custom format needs the escaped colon between mm and ss, and the
                // hours come from TotalHours so they can go past 24.
                DurationText = $"{(int)diff.TotalHours:00}:{diff:mm\\:ss}";
            };

            _coreManager.LogReceived += log =>
            {
                // The handler goes through the dispatcher so Logs, which the UI binds to, changes
                // on its owning thread whatever thread raised the event. Each entry gets a local
                // timestamp.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    Logs.Add($"[{DateTime.Now:HH:mm:ss}] {log}");
                    if (Logs.Count > 200) Logs.RemoveAt(0);
                });
            };
            // Runs only when a connection is established. An exit while IsConnecting is still true
            // leaves the outcome to ConnectAsync.
            _coreManager.CoreExited += () =>
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Только убираем статус подключения
                    if (IsConnected)
                    {
                        Disconnect();
                    }
                });
            };
        }

        public async Task InitializeAsync()
        {
            // Сначала грузим кэш для мгновенного отображения
            var cached = _subService.LoadCache();
            // An empty cache leaves the list empty until the network refresh finishes.
            if (cached.Count > 0)
            {
                SetServers(cached);
            }

            // Затем обновляем из сети
            await RefreshServersAsync();

            // Проверка пинга автоматически после загрузки
            if (Settings.AutoSortByPing)
            {
                // Fire-and-forget: startup does not wait for pings, and PingAllServersAsync guards
                // itself against a second concurrent run, as both start on the UI thread.
                _ = PingAllServersAsync();
            }

            // This runs after the refresh, so SelectedServer may come from the cache or the fresh
            // list. The ping started above does not switch servers once IsConnected is true.
            if (Settings.AutoConnectOnStartup && SelectedServer != null)
            {
                await ConnectAsync();
            }

            // Автоматическая проверка обновлений при запуске (если включено)
            if (Settings.AutoCheckUpdates)
            {
                // Task.Run starts the check on a thread-pool thread and nothing awaits it, so
                // startup does not wait on the network.
                _ = Task.Run(() => CheckForUpdatesAsync(silent: true));
            }
        }

        /// <summary>Проверяет обновления, обновляет баннер и показывает уведомление.</summary>
        public async Task CheckForUpdatesAsync(bool silent = true)
        {
            UpdateCheckStatus = "Проверка обновлений...";
            try
            {
                // The update banner is shown only when HasUpdate is set, and then LatestVersion
                // and DownloadUrl feed the banner and DownloadAndApplyUpdateAsync.
                var info = await _updateService.CheckForUpdatesAsync();
                if (info.HasUpdate)
                {
                    IsUpdateAvailable   = true;
                    UpdateVersion       = info.LatestVersion;
                    UpdateDownloadUrl   = info.DownloadUrl;
                    UpdateCheckStatus   = $"Доступно обновление: {info.LatestVersion}!";

                    // This path can run off the UI thread when InitializeAsync starts it through
                    // Task.Run, so the notification is sent through the dispatcher.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        (Application.Current as App)?.ShowNotification(
                            "BunkerVPN Обновление",
                            $"Доступна новая версия {info.LatestVersion}!");
                    });
                }
                else
                {
                    IsUpdateAvailable = false;
                    UpdateCheckStatus = $"У вас установлена последняя версия (v{UpdateService.CurrentVersion}).";
                }
            }
            catch (Exception ex)
            {
                // A failure during a silent check puts back the current version instead of
                // showing an error.
                UpdateCheckStatus = silent ? $"Текущая версия: v{UpdateService.CurrentVersion}" : $"Ошибка проверки: {ex.Message}";
            }
        }

        /// <summary>Скачивает установщик и автоматически запускает его, закрывая приложение.</summary>
        public async Task DownloadAndApplyUpdateAsync()
        {
            // Returns when no update URL has been recorded yet or a download is already running.
            if (string.IsNullOrEmpty(UpdateDownloadUrl) || IsDownloadingUpdate) return;

            IsDownloadingUpdate = true;
            UpdateCheckStatus   = "Загрузка обновления...";

            try
            {
                // Progress<int> posts each report to the synchronization context current at
                // creation, so from the UI thread the callbacks update the bound properties there.
                // Example: a report of 42 gives the text with 42%.
                var progress = new Progress<int>(p =>
                {
                    UpdateDownloadProgress = p;
                    UpdateCheckStatus      = $"Загрузка обновления: {p}%...";
                });

                var path = await _updateService.DownloadUpdateAsync(UpdateDownloadUrl, progress);
                UpdateCheckStatus = "Запуск установщика...";
                // IsDownloadingUpdate is reset only in the catch block, so once this call returns
                // a later call is refused by the guard above.
                _updateService.LaunchInstallerAndExit(path);
            }
            catch (Exception ex)
            {
                IsDownloadingUpdate = false;
                UpdateCheckStatus   = $"Ошибка скачивания: {ex.Message}";
            }
        }

        public async Task RefreshServersAsync()
        {
            if (IsRefreshing) return;
            IsRefreshing = true;
            
            try
            {
                // A non-blank custom URL takes precedence over the feed picked in settings.
                string url = !string.IsNullOrWhiteSpace(Settings.CustomSubscriptionUrl) 
                    ? Settings.CustomSubscriptionUrl 
                    : Settings.SelectedFeedUrl;

                var nodes = await _subService.FetchSubscriptionAsync(url);
                // An empty result or an exception leaves the current list alone, so servers shown
                // from the cache are never cleared by a failed fetch.
                if (nodes.Count > 0)
                {
                    SetServers(nodes);
                    // Автопинг после обновления серверов
                    if (Settings.AutoSortByPing)
                    {
                        _ = PingAllServersAsync();
                    }
                }
            }
            catch (Exception ex)
            {
                Logs.Add("[-] Subscription update failed: " + ex.Message);
            }
            finally
            {
                IsRefreshing = false;
            }
        }

        private void SetServers(System.Collections.Generic.List<ServerNode> nodes)
        {
            // The collection's contents are replaced while the instance stays the same, so
            // bindings to Servers keep working.
            Servers.Clear();
            foreach (var n in nodes) Servers.Add(n);
            FilterServers();

            // A selection is restored only when there is none. The saved id is preferred, and when
            // no node has that id the first server is chosen.
            if (SelectedServer == null && Servers.Count > 0)
            {
                var lastSelected = Servers.FirstOrDefault(s => s.Id == Settings.LastSelectedServerId);
                SelectedServer = lastSelected ?? Servers[0];
            }
        }

        public void FilterServers()
        {
            FilteredServers.Clear();
            // Matching ignores case and checks the name, protocol and country code. Example: "de"
            // matches a node with CountryCode "DE" and any name containing "de", while empty text
            // keeps every node.
            var text = SearchText.Trim().ToLowerInvariant();
            
            var results = Servers.Where(s => 
                string.IsNullOrEmpty(text) || 
                s.Name.ToLowerInvariant().Contains(text) || 
                s.Protocol.ToLowerInvariant().Contains(text) ||
                s.CountryCode.ToLowerInvariant().Contains(text)
            );

            // Автоматическая сортировка по пингу в UI: от быстрых (наименьший пинг) к наибольшему. Недоступные узлы (0 ms) в конец.
            if (Settings.AutoSortByPing)
            {
                // Pings of 0 or less count as unreachable and sort as 999999, and OrderBy is
                // stable, so equal pings keep their Servers order. Example: pings 120, 0 and 45
                // sort as 45, 120, 0.
                results = results.OrderBy(s => s.PingMs > 0 ? s.PingMs : 999999);
            }

            foreach (var r in results)
            {
                FilteredServers.Add(r);
            }
        }

        public void SortServersByPing()
        {
            var currentSelectedId = SelectedServer?.Id;
            // ToList builds the sorted list before Clear, because the query reads Servers lazily
            // and would otherwise see an empty collection.
            var sorted = Servers.OrderBy(s => s.PingMs > 0 ? s.PingMs : 999999).ToList();
            Servers.Clear();
            foreach (var s in sorted)
            {
                Servers.Add(s);
            }
            FilterServers();

            // The earlier selection is found again by Id after the reorder, falling back to the
            // first server. With no earlier selection the first server is picked.
            if (!string.IsNullOrEmpty(currentSelectedId))
            {
                SelectedServer = Servers.FirstOrDefault(s => s.Id == currentSelectedId) ?? Servers.FirstOrDefault();
            }
            else if (Servers.Count > 0)
            {
                SelectedServer = Servers[0];
            }
        }

        public async Task ToggleConnectionAsync()
        {
            // During an attempt the same command acts as cancel, because Disconnect also clears
            // IsConnecting and stops the core.
            if (IsConnected || IsConnecting)
            {
                Disconnect();
            }
            else
            {
                await ConnectAsync();
            }
        }

        public async Task ConnectAsync()
        {
            // Logs a message and leaves every state unchanged when there is nothing to connect to.
            if (SelectedServer == null)
            {
                Logs.Add("[-] No server selected to connect.");
                return;
            }

            IsConnecting = true;
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusColor));

            // Hands the selected server and the current settings to CoreManager, and only the
            // returned flag decides between the success and failure paths below.
            bool success = await _coreManager.StartAsync(SelectedServer, Settings);
            
            IsConnecting = false;
            if (success)
            {
                IsConnected = true;
                // The start time is taken after the core reports success, so the duration counts
                // from the established connection.
                _connectionStartTime = DateTime.Now;
                _durationTimer.Start();
                
                (Application.Current as App)?.UpdateTrayIcon(true, SelectedServer.Name);
                (Application.Current as App)?.ShowNotification("Бункер Кота VPN", $"Успешно подключено к {SelectedServer.Name}");
                
                NotifyServiceStatusChanged();
                
                // The URL test is not awaited, so the connect call returns without waiting up to two
                // timeouts, and its awaits come back to the UI thread that owns Logs.
                _ = RunUrlTestAsync();
            }
            else
            {
                IsConnected = false;
                (Application.Current as App)?.UpdateTrayIcon(false, "");
                NotifyServiceStatusChanged();
            }
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusColor));
        }

        public void Disconnect()
        {
            // Stops the core and resets every piece of connection state whatever the current state
            // is, so this one method serves cancel, user disconnect, core exit and CleanUp.
            _coreManager.Stop();
            _durationTimer.Stop();
            IsConnected = false;
            IsConnecting = false;
            DurationText = "00:00:00";
            // Puts back the idle label the test button shows before any measurement.
            UrlTestResult = "URL Тест";

            (Application.Current as App)?.UpdateTrayIcon(false, "");
            NotifyServiceStatusChanged();
            
            OnPropertyChanged(nameof(StatusText));
            OnPropertyChanged(nameof(StatusColor));
        }

        public async Task RunUrlTestAsync()
        {
            if (IsTestingUrl) return;
            IsTestingUrl = true;
            UrlTestResult = "Замер...";

            try
            {
                // Cloudflare is tried first, and Google only when that result is 0 or less. A
                // positive result is shown with its source, for example "87 ms (204)".
                int ms = await PingService.TestUrlLatencyAsync("https://cp.cloudflare.com/generate_204", 2500);
                if (ms > 0)
                {
                    UrlTestResult = $"{ms} ms (204)";
                    Logs.Add($"[+] URL Test 204: {ms} ms (Cloudflare)");
                }
                else
                {
                    ms = await PingService.TestUrlLatencyAsync("https://www.google.com/generate_204", 2500);
                    if (ms > 0)
                    {
                        UrlTestResult = $"{ms} ms (Google)";
                        Logs.Add($"[+] URL Test 204: {ms} ms (Google)");
                    }
                    else
                    {
                        UrlTestResult = "Таймаут";
                        Logs.Add("[-] URL Test: timeout/unreachable");
                    }
                }
            }
            catch (Exception ex)
            {
                UrlTestResult = "Ошибка";
                Logs.Add("[-] URL Test error: " + ex.Message);
            }
            finally
            {
                IsTestingUrl = false;
            }
        }

        public async Task PingAllServersAsync()
        {
            // Returns at once when a run is already in progress or there are no servers to ping.
            if (IsPinging || Servers.Count == 0) return;
            IsPinging = true;

            try
            {
                // Передаем колбэк обновления UI: пинг обновляется плавно в реальном времени по мере поступления ответов
                await PingService.TestAllNodesAsync(Servers, () => 
                {
                    // Invoke runs FilterServers on the UI thread as results arrive, so the visible
                    // order updates live. With auto-sort off the list is not rebuilt during the
                    // run.
                    if (Settings.AutoSortByPing)
                    {
                        System.Windows.Application.Current.Dispatcher.Invoke(FilterServers);
                    }
                });

                if (Settings.AutoSortByPing)
                {
                    // After all pings finish, the master list is sorted and the sort and
                    // reselection run together on the UI thread.
                    System.Windows.Application.Current.Dispatcher.Invoke(() =>
                    {
                        SortServersByPing();
                        // Авто-переключение на самый быстрый сервер (наименьший пинг), если не подключены
                        if (!IsConnected && FilteredServers.Count > 0 && FilteredServers[0].PingMs > 0)
                        {
                            SelectedServer = FilteredServers[0];
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                Logs.Add("[-] Ping test error: " + ex.Message);
            }
            finally
            {
                IsPinging = false;
            }
        }

        public void CleanUp()
        {
            // Disconnect runs first so the core and timer stop before settings are written.
            Disconnect();
            Settings.Save();
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
        {
            // CallerMemberName fills in the calling property's name when a setter calls this with
            // no argument.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }
    }
}
