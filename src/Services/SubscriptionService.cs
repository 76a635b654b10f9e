/*
 * Downloads a subscription list of proxy links, decodes it when it arrives as base64, and turns
 * each line into a ServerNode. A non-empty result is written to a JSON cache in the user's
 * application data folder. Any exception during download or parsing returns the cached list
 * instead. DefaultFeeds supplies built-in feed entries, and FromBase64 is shared with
 * ConfigGenerator for shadowsocks user info.
 */
using BunkerVPN.Models;
using System.Net.Http;
using System.IO;
using System.Text.Json;

namespace BunkerVPN.Services
{
    public class BunkerFeedItem
    {
        public string Title { get; set; } = "";
        public string Description { get; set; } = "";
        public string Url { get; set; } = "";
        public string Icon { get; set; } = "";
    }

    public class SubscriptionService
    {
        /// <summary>
        /// A single client is shared by all instances; its 15 second timeout makes a hung download
        /// throw and fall through to the cache.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// This per-user path sits under the roaming application data folder, and SaveCache creates
        /// the BunkerVPN folder on the first write.
        /// </summary>
        private static readonly string CachePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), 
            "BunkerVPN", 
            "servers_cache.json");

        // Default feed categories
        public static readonly List<BunkerFeedItem> DefaultFeeds = new List<BunkerFeedItem>
        {
            new BunkerFeedItem
            {
                Title = "Мировой Микс (YouTube / DPI)",
                Description = "70 проверенных серверов + WARP для всех заблокированных сайтов",
                Url = "https://subs.example/sub/mix.txt",
                Icon = "🌍"
            },
            new BunkerFeedItem
            {
                Title = "Discord Voice & Gaming",
                Description = "Full-Cone UDP для мгновенного подключения голосовых каналов Discord",
                Url = "https://subs.example/sub/discord.txt",
                Icon = "🎮"
            },
            new BunkerFeedItem
            {
                Title = "Турбо-серверы (Минимальный пинг)",
                Description = "Быстрые сервера с минимальной задержкой для игр и стриминга",
                Url = "https://subs.example/sub/fast.txt",
                Icon = "⚡"
            },
            new BunkerFeedItem
            {
                Title = "Белый список (RU / BY)",
                Description = "Серверы в белых списках хостингов РФ для обхода глухих блокировок",
                Url = "https://subs.example/sub/bs.txt",
                Icon = "🤍"
            },
            new BunkerFeedItem
            {
                Title = "Cloudflare WARP+ (Порт 880)",
                Description = "Прямой WireGuard туннель Cloudflare с защитой от ТСПУ",
                Url = "https://subs.example/sub/warp.txt",
                Icon = "🚀"
            },
            new BunkerFeedItem
            {
                Title = "Завод / Проходная (443 & 53)",
                Description = "Для работы в строгих корпоративных сетях предприятий",
                Url = "https://subs.example/sub/factory.txt",
                Icon = "🏭"
            }
        };

        // Fetch and decode subscription
        public async Task<List<ServerNode>> FetchSubscriptionAsync(string url)
        {
            // A blank URL returns an empty list without reading or writing the cache.
            if (string.IsNullOrWhiteSpace(url))
                return new List<ServerNode>();

            try
            {
                string content = await HttpClient.GetStringAsync(url);
                content = content.Trim();

                // Base64 decode if needed
                if (!content.Contains("://") && content.Length > 20)
                {
                    // A body with no "://" and more than 20 characters is taken as base64. If
                    // decoding fails, the text is kept as it is and parsed line by line.
                    try
                    {
                        byte[] data = FromBase64(content);
                        content = System.Text.Encoding.UTF8.GetString(data);
                    }
                    catch { }
                }

                // Splits on any line ending and drops empty lines; lines that FromUri cannot read
                // return null and are skipped.
                string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.RemoveEmptyEntries);
                var parsedNodes = new List<ServerNode>();

                foreach (var line in lines)
                {
                    var node = ServerNode.FromUri(line);
                    if (node != null)
                    {
                        parsedNodes.Add(node);
                    }
                }

                // Save successful subscription cache
                if (parsedNodes.Count > 0)
                {
                    // Only a non-empty result replaces the cache, so a feed that yields no valid
                    // links keeps the older servers on disk.
                    SaveCache(parsedNodes);
                }
                // An empty list from a reachable feed is returned as it is; the cache is read only
                // when an exception occurs.
                return parsedNodes;
            }
            catch
            {
                // Failover to local cache if subscription download fails
                return LoadCache();
            }
        }

        // Feeds and links also come in the URL-safe alphabet or without padding
        public static byte[] FromBase64(string text)
        {
            // Removes whitespace and trailing '=', maps URL-safe '-' and '_' to '+' and '/', then
            // pads to a multiple of four. For example, a 3-character input gives (3+3)/4*4 = 4 and
            // gets one '='. Convert still throws on any other invalid character.
            string b64 = string.Concat(text.Where(c => !char.IsWhiteSpace(c))).TrimEnd('=').Replace('-', '+').Replace('_', '/');
            return Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '='));
        }

        // Save servers to local JSON cache
        public void SaveCache(List<ServerNode> nodes)
        {
            try
            {
                string dir = Path.GetDirectoryName(CachePath)!;
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Write failures are ignored, so a missing cache only shows up later as an empty
                // LoadCache result.
                string json = JsonSerializer.Serialize(nodes, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(CachePath, json);
            }
            catch { }
        }

        // Load servers from local JSON cache
        public List<ServerNode> LoadCache()
        {
            try
            {
                if (File.Exists(CachePath))
                {
                    string json = File.ReadAllText(CachePath);
                    // A missing file, unreadable JSON or a JSON null each end in an empty list
                    // rather than null.
                    var nodes = JsonSerializer.Deserialize<List<ServerNode>>(json);
                    return nodes ?? new List<ServerNode>();
                }
            }
            catch { }
            return new List<ServerNode>();
        }
    }
}
