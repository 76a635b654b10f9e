using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics;
using BunkerVPN.Models;

namespace BunkerVPN.Services
{
    /// <summary>
    /// Every probe returns -1 on failure instead of throwing.
    /// </summary>
    public class PingService
    {
        /// <summary>
        /// Shared client. Its 4 s timeout caps each request above the per-call token's 2.5 s
        /// default.
        /// </summary>
        private static readonly HttpClient HttpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(4)
        };

        // Test end-to-end HTTP 204 latency via dynamic proxy binding
        public static async Task<int> TestUrlLatencyAsync(string url = "https://cp.cloudflare.com/generate_204", int timeoutMs = 2500)
        {
            try
            {
                var sw = Stopwatch.StartNew();
                using var cts = new CancellationTokenSource(timeoutMs);
                // The default handler follows the system proxy, so while SystemProxy mode is
                // active this measures through the local inbound. ResponseHeadersRead stops the
                // clock at the headers without reading any body.
                using var response = await HttpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cts.Token);
                sw.Stop();

                // Any status from 200 to 399 counts as success, redirects included.
                if ((int)response.StatusCode >= 200 && (int)response.StatusCode < 400)
                {
                    return (int)sw.ElapsedMilliseconds;
                }
            }
            catch { }
            return -1;
        }

        // Test true TCP port connectivity and latency (Primary method)
        public static async Task<int> TestTcpPingAsync(string host, int port, int timeoutMs = 1500)
        {
            if (string.IsNullOrWhiteSpace(host) || port <= 0) return -1;

            var sw = Stopwatch.StartNew();
            try
            {
                using var client = new TcpClient();
                using var cts = new CancellationTokenSource(timeoutMs);
                // Only the TCP connect is timed; no data is sent.
                await client.ConnectAsync(host, port, cts.Token);
                sw.Stop();
                return (int)sw.ElapsedMilliseconds;
            }
            catch
            {
                return -1;
            }
        }

        // Test ICMP latency (Fallback method)
        public static async Task<int> TestIcmpPingAsync(string host, int timeoutMs = 1200)
        {
            if (string.IsNullOrWhiteSpace(host)) return -1;

            try
            {
                using var ping = new Ping();
                var reply = await ping.SendPingAsync(host, timeoutMs);
                if (reply.Status == IPStatus.Success)
                {
                    return (int)reply.RoundtripTime;
                }
            }
            catch { }
            return -1;
        }

        // Smart Ping combining TCP and ICMP checks
        public static async Task<int> TestNodePingAsync(ServerNode node, int timeoutMs = 1500)
        {
            if (string.IsNullOrWhiteSpace(node.Server)) return -1;

            // If it is a WireGuard (UDP) node or Cloudflare WARP, ICMP is highly reliable
            if (node.Protocol.Equals("WireGuard", StringComparison.OrdinalIgnoreCase) || node.IsWarp)
            {
                // UDP-based nodes try ICMP first, since a TCP connect to their port proves
                // nothing.
                int icmp = await TestIcmpPingAsync(node.Server, timeoutMs);
                if (icmp > 0) return icmp;
            }

            // Try TCP port check for every node with a port
            if (node.Port > 0)
            {
                // For WireGuard nodes that already failed ICMP, ICMP runs again at the end, so
                // they can be pinged twice.
                int tcp = await TestTcpPingAsync(node.Server, node.Port, timeoutMs);
                if (tcp > 0) return tcp;
            }

            // Fallback to ICMP for all protocols
            return await TestIcmpPingAsync(node.Server, timeoutMs);
        }

        // Perform parallel batch ping test for a list of nodes
        public static async Task TestAllNodesAsync(IEnumerable<ServerNode> nodes, Action? onProgress = null)
        {
            // At most 20 nodes are probed at once, each with the default 1500 ms timeout.
            var options = new ParallelOptions { MaxDegreeOfParallelism = 20 };
            await Parallel.ForEachAsync(nodes, options, async (node, ct) =>
            {
                // PingMs is written from worker threads, and onProgress runs on those threads too.
                node.PingMs = await TestNodePingAsync(node);
                onProgress?.Invoke();
            });
        }
    }
}
