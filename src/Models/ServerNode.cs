using System.ComponentModel;
using System.Security.Cryptography;
using System.Text;

namespace BunkerVPN.Models
{
    public class ServerNode : INotifyPropertyChanged
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Protocol { get; set; } = "";
        public string CountryCode { get; set; } = "";
        public string Server { get; set; } = "";
        public int Port { get; set; }
        public string RawUri { get; set; } = "";
        public bool IsWarp { get; set; }

        private int _pingMs;
        // 0 means not measured yet, -1 no answer. Raised from PingService's worker threads, so the
        // list shows each answer as it comes.
        public int PingMs
        {
            get => _pingMs;
            set { _pingMs = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(PingMs))); }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        // Only the schemes that ConfigGenerator.BuildOutboundFromNode builds a tunnel for.
        private static readonly Dictionary<string, string> Protocols = new(StringComparer.OrdinalIgnoreCase)
        {
            { "vless", "VLESS" },
            { "trojan", "Trojan" },
            { "ss", "Shadowsocks" },
            { "hy2", "Hysteria2" },
            { "hysteria2", "Hysteria2" },
            { "wireguard", "WireGuard" }
        };

        public static ServerNode? FromUri(string line)
        {
            string raw = line.Trim();
            if (!Uri.TryCreate(raw, UriKind.Absolute, out var uri)
                || !Protocols.TryGetValue(uri.Scheme, out var protocol)
                || string.IsNullOrEmpty(uri.Host) || uri.Port <= 0)
                return null;

            string server = uri.Host.Trim('[', ']');
            string name = Uri.UnescapeDataString(uri.Fragment.TrimStart('#'));
            if (string.IsNullOrWhiteSpace(name)) name = $"{server}:{uri.Port}";

            return new ServerNode
            {
                // A hash of the line alone, so LastSelectedServerId finds the server again after a refresh.
                Id = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)))[..12].ToLowerInvariant(),
                Name = name,
                Protocol = protocol,
                CountryCode = CountryFromFlag(name),
                Server = server,
                Port = uri.Port,
                RawUri = raw,
                IsWarp = name.Contains("WARP", StringComparison.OrdinalIgnoreCase)
            };
        }

        // A flag emoji is two regional indicator symbols, one for each letter of the country code.
        private static string CountryFromFlag(string name)
        {
            var runes = name.EnumerateRunes().ToList();
            for (int i = 0; i + 1 < runes.Count; i++)
            {
                if (IsRegionalIndicator(runes[i]) && IsRegionalIndicator(runes[i + 1]))
                    return $"{(char)('A' + runes[i].Value - 0x1F1E6)}{(char)('A' + runes[i + 1].Value - 0x1F1E6)}";
            }
            return "";
        }

        private static bool IsRegionalIndicator(Rune r) => r.Value >= 0x1F1E6 && r.Value <= 0x1F1FF;
    }
}
