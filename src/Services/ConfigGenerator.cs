/*
 * Turns one server node and the app settings into an indented JSON config for the sing-box core.
 * GenerateSingBoxConfig builds inbounds, outbounds, DNS and route rules as nested dictionaries and
 * lists. It calls BuildOutboundFromNode to turn the node's raw link into the single outbound
 * tagged "proxy". Route rules and the route's final target refer to outbounds only by tag string,
 * so "proxy", "direct" and "dns-out" must match across both methods. A link whose scheme has no
 * branch raises NotSupportedException, and no config is produced.
 */
using System.Text.Json;
using BunkerVPN.Models;

namespace BunkerVPN.Services
{
    public static class ConfigGenerator
    {
        /// <summary>
        /// Untyped dictionaries let every key be written exactly as the core expects it, because
        /// JsonSerializer keeps dictionary keys as given. VpnMode is compared without case, so
        /// "tun" and "TUN" both add the tun inbound, and any other value leaves only the local
        /// mixed inbound. The NotSupportedException from BuildOutboundFromNode passes straight
        /// through to the caller before any JSON is serialized.
        /// </summary>
        public static string GenerateSingBoxConfig(ServerNode node, AppSettings settings)
        {
            bool isTun = settings.VpnMode.Equals("TUN", StringComparison.OrdinalIgnoreCase);

            // Inbounds appear in the JSON in list order: the tun inbound comes first when present,
            // and the mixed inbound is always appended after it.
            var inbounds = new List<object>();
            if (isTun)
            {
                // Built as a dictionary rather than an initializer-only object so the game booster
                // block below can add keys before the inbound is added to the list.
                var tunConfig = new Dictionary<string, object>
                {
                    { "type", "tun" },
                    { "tag", "tun-in" },
                    { "interface_name", "bunker-tun" },
                    { "address", new[] { "172.19.0.1/30", "fdfe:dcba:9876::1/126" } },
                    { "auto_route", true },
                    { "strict_route", true },
                    { "stack", "system" },
                    { "sniff", true }
                };

                // === 🔫 ТУРБО-МОД ГЕЙМБУСТЕРА (TURBO UDP BOOSTER MTU 1340) ===
                if (settings.GameBoosterMode)
                {
                    // Уменьшаем MTU до 1340, чтобы избежать фрагментации пакетов Discord/Игр
                    tunConfig["mtu"] = 1340;
                    // These three keys exist only when GameBoosterMode is on; otherwise the tun
                    // inbound omits them and the core falls back to its own values.
                    tunConfig["endpoint_independent_nat"] = true;

                    // Ускоряем освобождение UDP-сессий от старых игр и голосовых пингов
                    tunConfig["udp_timeout"] = 300;
                }

                // Added only in TUN mode; in SystemProxy or any other mode the config has no tun
                // inbound, and traffic reaches the core only through the mixed listener.
                inbounds.Add(tunConfig);
            }

            // Mixed inbound for SystemProxy mode support & local testing
            inbounds.Add(new Dictionary<string, object>
            {
                { "type", "mixed" },
                { "tag", "mixed-in" },
                { "listen", "127.0.0.1" },
                { "listen_port", 2080 },
                { "sniff", true }
            });

            // Proxy Outbound
            var proxyOutbound = BuildOutboundFromNode(node);

            // Only three outbounds are defined: the node's proxy first, then direct and dns. Every
            // route rule below must name one of these tags, and the route's final value sends
            // unmatched traffic to "proxy".
            var outbounds = new List<object>
            {
                proxyOutbound,
                new Dictionary<string, object> { { "type", "direct" }, { "tag", "direct" } },
                new Dictionary<string, object> { { "type", "dns" }, { "tag", "dns-out" } }
            };

            // Routing Rules
            var rules = new List<object>();

            // Rule 1: Hijack DNS to local sing-box DNS server
            rules.Add(new Dictionary<string, object>
            {
                { "protocol", "dns" },
                { "outbound", "dns-out" }
            });

            // Rule 2: Bypass private/local IPs
            rules.Add(new Dictionary<string, object>
            {
                { "ip_is_private", true },
                { "outbound", "direct" }
            });

            // Rule 3: Bypass Russian sites if enabled
            if (settings.BypassRussianSites)
            {
                // Domain categories and IP country are separate rules, so a connection goes direct
                // if either one fits. Both rules are added only when BypassRussianSites is on.
                rules.Add(new Dictionary<string, object>
                {
                    { "geosite", new[] { "category-ru", "yandex", "vk", "mailru", "sberbank", "tinkoff", "gosuslugi" } },
                    { "outbound", "direct" }
                });
                // The IP rule also catches connections made to a bare address with no domain,
                // which the geosite rule above cannot match.
                rules.Add(new Dictionary<string, object>
                {
                    { "geoip", new[] { "ru" } },
                    { "outbound", "direct" }
                });
            }

            // === 🎯 УМНЫЕ МАРШРУТЫ ГЕЙМБУСТЕРА ===
            if (settings.GameBoosterMode)
            {
                // 1. Прямой доступ к игровым платформам (Steam, Battle.net, VKPlay, Tanki Online, Lesta)
                rules.Add(new Dictionary<string, object>
                {
                    { "domain_suffix", new[] { "steamcontent.com", "steamserver.net", "valve.net", "valvesoftware.com", "epicgames.com", "ea.com", "origin.com", "blizzard.com", "battle.net", "riotgames.com", "leagueoflegends.com", "pvp.net", "lesta.ru", "tanki.su", "korabli.su", "vkplay.ru" } },
                    { "outbound", "direct" }
                });
                // These direct rules sit before the proxy rules added next in the same block. With
                // the core's in-order rule matching, a destination listed in both is sent direct.
                rules.Add(new Dictionary<string, object>
                {
                    { "geosite", new[] { "steam", "epicgames", "ea", "ubisoft", "blizzard", "riot", "wargaming" } },
                    { "outbound", "direct" }
                });

                // 2. Discord идет через туннель
                rules.Add(new Dictionary<string, object>
                {
                    { "geosite", new[] { "discord" } },
                    { "outbound", "proxy" }
                });

                // 3. UDP ПУЛ ДЛЯ ИГР (UDP 50000-65535 идет через туннель)
                rules.Add(new Dictionary<string, object>
                {
                    { "network", "udp" },
                    { "port_range", new[] { "50000:65535" } },
                    { "outbound", "proxy" }
                });

                // 4. Supercell, Brawl Stars, Roblox, Steam-чат и Discord — через туннель
                rules.Add(new Dictionary<string, object>
                {
                    { "geosite", new[] { "supercell", "brawlstars", "clashofclans", "roblox" } },
                    { "outbound", "proxy" }
                });
                // The suffix list covers the same services by plain domain in case a geosite
                // category does not match. It comes after the UDP port rule, so UDP traffic on
                // ports 50000-65535 is already sent to proxy whatever its domain.
                rules.Add(new Dictionary<string, object>
                {
                    { "domain_suffix", new[] { "discord.com", "discord.gg", "discordapp.com", "discordapp.net", "discordstatus.com", "brawlstarsgame.com", "supercell.com", "supercellid.com", "roblox.com", "rbxcdn.com", "steamcommunity.com", "steam-chat.com" } },
                    { "outbound", "proxy" }
                });
            }

            // DNS-over-HTTPS configuration protected from ISP DNS sniffing & UDP drops
            var configObj = new Dictionary<string, object>
            {
                {
                    "log", new Dictionary<string, object>
                    {
                        { "level", "info" },
                        { "timestamp", true }
                    }
                },
                {
                    "dns", new Dictionary<string, object>
                    {
                        {
                            "servers", new object[]
                            {
                                new Dictionary<string, object>
                                {
                                    { "tag", "dns-remote" },
                                    { "address", $"https://{settings.PrimaryDns}/dns-query" },
                                    { "address_resolver", "dns-direct" }
                                },
                                new Dictionary<string, object>
                                {
                                    { "tag", "dns-direct" },
                                    { "address", settings.SecondaryDns },
                                    { "detour", "direct" }
                                }
                            }
                        },
                        {
                            "rules", new object[]
                            {
                                new Dictionary<string, object>
                                {
                                    { "outbound", "any" },
                                    { "server", "dns-direct" }
                                }
                            }
                        },
                        { "strategy", "prefer_ipv4" }
                    }
                },
                { "inbounds", inbounds },
                { "outbounds", outbounds },
                {
                    "route", new Dictionary<string, object>
                    {
                        { "rules", rules },
                        { "auto_detect_interface", true },
                        { "final", "proxy" }
                    }
                }
            };

            return JsonSerializer.Serialize(configObj, new JsonSerializerOptions { WriteIndented = true });
        }

        // === Builds outbound for each protocol ===
        private static Dictionary<string, object> BuildOutboundFromNode(ServerNode node)
        {
            // The outbound type is chosen by the link's scheme prefix, compared without case.
            // Server and port always come from the already parsed node fields, while keys and
            // credentials are read again from the raw link.
            string raw = node.RawUri;
            // Every branch keeps this tag, because the route rules and the route's final target
            // refer to the proxy only by the name "proxy".
            var dict = new Dictionary<string, object>
            {
                { "tag", "proxy" }
            };

            if (raw.StartsWith("wireguard://", StringComparison.OrdinalIgnoreCase))
            {
                // Cloudflare WireGuard / WARP
                dict["type"] = "wireguard";
                dict["server"] = node.Server;
                dict["server_port"] = node.Port;
                dict["system_interface"] = false;

                // The part of the link before '@' lands in UserInfo and holds the private key.
                // UnescapeDataString restores %-escaped characters, for example turning %2B back
                // into '+'.
                var uri = new Uri(raw);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                string privateKey = Uri.UnescapeDataString(uri.UserInfo);
                // Both publickey and public_key spellings are accepted; if the link has neither,
                // the peer key is an empty string.
                string publicKey = query["publickey"] ?? query["public_key"] ?? "";
                // Without an address parameter a single default /32 is used. A comma list such as
                // "a/32,b/128" becomes one array entry per address.
                string address = query["address"] ?? "172.16.0.2/32";
                string reserved = query["reserved"] ?? "";
                dict["private_key"] = privateKey;
                dict["peer_public_key"] = publicKey;
                dict["local_address"] = address.Split(',');
                // This MTU is fixed for the outbound and does not follow the booster's MTU on the
                // tun inbound.
                dict["mtu"] = 1280;

                // The reserved parameter is optional and is kept only when exactly three numbers
                // parse. For example, "1, 2,3" trims to [1,2,3] and is written, while "1,x,3" and
                // "1,2" each yield two numbers, so no reserved key is written.
                if (!string.IsNullOrEmpty(reserved))
                {
                    var parts = reserved.Split(',');
                    var resArr = new List<int>();
                    foreach (var p in parts)
                    {
                        if (int.TryParse(p.Trim(), out int val)) resArr.Add(val);
                    }
                    if (resArr.Count == 3) dict["reserved"] = resArr;
                }

                return dict;
            }
            else if (raw.StartsWith("ss://", StringComparison.OrdinalIgnoreCase))
            {
                // Method and password start as defaults and are overwritten only when the user
                // part of the link parses.
                dict["type"] = "shadowsocks";
                dict["server"] = node.Server;
                dict["server_port"] = node.Port;
                dict["method"] = "aes-256-gcm";
                dict["password"] = "password";

                try
                {
                    int atIdx = raw.IndexOf('@');
                    if (atIdx > 5)
                    {
                        string userInfoB64 = Uri.UnescapeDataString(raw.Substring(5, atIdx - 5));
                        try
                        {
                            // The first attempt reads the user part as base64 of method:password.
                            // FromBase64 also accepts URL-safe and unpadded text.
                            string decodedUser = System.Text.Encoding.UTF8.GetString(SubscriptionService.FromBase64(userInfoB64));
                            // Only the first colon splits, so a password may itself contain
                            // colons: "m:p:q" gives method "m" and password "p:q".
                            int colonIdx = decodedUser.IndexOf(':');
                            if (colonIdx > 0)
                            {
                                dict["method"] = decodedUser.Substring(0, colonIdx);
                                dict["password"] = decodedUser.Substring(colonIdx + 1);
                            }
                        }
                        catch
                        {
                            // This plain-text reading runs only when decoding throws. Text that
                            // decodes but has no colon keeps the defaults.
                            int colonIdx = userInfoB64.IndexOf(':');
                            if (colonIdx > 0)
                            {
                                dict["method"] = userInfoB64.Substring(0, colonIdx);
                                dict["password"] = userInfoB64.Substring(colonIdx + 1);
                            }
                        }
                    }
                }
                catch { }

                return dict;
            }
            else if (raw.StartsWith("vless://", StringComparison.OrdinalIgnoreCase))
            {
                dict["type"] = "vless";
                dict["server"] = node.Server;
                dict["server_port"] = node.Port;

                var uri = new Uri(raw);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                // UserInfo is used as the uuid as it stands, with no unescaping, unlike the
                // password handling in the other branches.
                dict["uuid"] = uri.UserInfo;

                string flow = query["flow"] ?? "";
                // The flow key is written only when the link gives a non-empty value.
                if (!string.IsNullOrEmpty(flow)) dict["flow"] = flow;

                // security defaults to "none". Only reality and tls add a tls block, and any other
                // value leaves the outbound without one.
                string security = query["security"] ?? "none";
                if (security.Equals("reality", StringComparison.OrdinalIgnoreCase))
                {
                    // Missing sni, pbk and sid become empty strings, while a missing fp falls back
                    // to the chrome fingerprint.
                    dict["tls"] = new Dictionary<string, object>
                    {
                        { "enabled", true },
                        { "server_name", query["sni"] ?? "" },
                        { "reality", new Dictionary<string, object>
                            {
                                { "enabled", true },
                                { "public_key", query["pbk"] ?? "" },
                                { "short_id", query["sid"] ?? "" }
                            }
                        },
                        { "utls", new Dictionary<string, object>
                            {
                                { "enabled", true },
                                { "fingerprint", query["fp"] ?? "chrome" }
                            }
                        }
                    };
                }
                else if (security.Equals("tls", StringComparison.OrdinalIgnoreCase))
                {
                    // insecure is true only when allowInsecure is exactly "1"; values such as
                    // "true" leave it false.
                    dict["tls"] = new Dictionary<string, object>
                    {
                        { "enabled", true },
                        { "server_name", query["sni"] ?? "" },
                        { "insecure", query["allowInsecure"] == "1" }
                    };
                }

                // type defaults to tcp. Only ws and grpc add a transport block, so tcp and unknown
                // types write no transport key.
                string type = query["type"] ?? "tcp";
                if (type.Equals("ws", StringComparison.OrdinalIgnoreCase))
                {
                    dict["transport"] = new Dictionary<string, object>
                    {
                        { "type", "ws" },
                        { "path", query["path"] ?? "/" }
                    };
                }
                else if (type.Equals("grpc", StringComparison.OrdinalIgnoreCase))
                {
                    dict["transport"] = new Dictionary<string, object>
                    {
                        { "type", "grpc" },
                        { "service_name", query["serviceName"] ?? "" }
                    };
                }

                return dict;
            }
            else if (raw.StartsWith("trojan://", StringComparison.OrdinalIgnoreCase))
            {
                dict["type"] = "trojan";
                dict["server"] = node.Server;
                dict["server_port"] = node.Port;

                var uri = new Uri(raw);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                dict["password"] = Uri.UnescapeDataString(uri.UserInfo);

                // Trojan always gets a tls block. Without sni, the server name falls back to the
                // node's server host.
                dict["tls"] = new Dictionary<string, object>
                {
                    { "enabled", true },
                    { "server_name", query["sni"] ?? node.Server },
                    { "insecure", query["allowInsecure"] == "1" }
                };

                return dict;
            }
            else if (raw.StartsWith("hy2://", StringComparison.OrdinalIgnoreCase) || raw.StartsWith("hysteria2://", StringComparison.OrdinalIgnoreCase))
            {
                dict["type"] = "hysteria2";
                dict["server"] = node.Server;
                dict["server_port"] = node.Port;

                var uri = new Uri(raw);
                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                dict["password"] = Uri.UnescapeDataString(uri.UserInfo);

                dict["tls"] = new Dictionary<string, object>
                {
                    { "enabled", true },
                    { "server_name", query["sni"] ?? node.Server },
                    { "insecure", query["insecure"] == "1" }
                };

                return dict;
            }

            // A direct "proxy" outbound would send all traffic past the tunnel
            throw new NotSupportedException($"No tunnel is built for this link: {node.Name} ({node.Protocol})");
        }
    }
}
