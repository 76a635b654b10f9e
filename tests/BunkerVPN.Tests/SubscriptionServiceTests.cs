/*
 * Serves a Base64-encoded subscription from a local server and fetches it. A second fetch from a
 * port where nothing listens must return nodes with the same Ids as the first. That shows the
 * service falls back to its cache when the fetch fails.
 */
using System.Text;
using BunkerVPN.Services;
using Xunit;

namespace BunkerVPN.Tests
{
    public class SubscriptionServiceTests
    {
        [Fact]
        public async Task Fetch_DecodesBase64_AndFallsBackToTheCache()
        {
            // The feed mixes \n and \r\n line endings and includes a vmess line that must be
            // skipped, leaving A, B and C in order.
            string feed = "vless://u@a.example:443#A\nvmess://eyJ9\r\ntrojan://p@b.example:443#B\nss://YWVzLTI1Ni1nY206eA@c.example:8388#C\n";
            using var server = new LocalHttpServer(new()
            {
                ["/sub.txt"] = Encoding.ASCII.GetBytes(Convert.ToBase64String(Encoding.UTF8.GetBytes(feed)))
            });
            var service = new SubscriptionService();

            var nodes = await service.FetchSubscriptionAsync(server.Url + "sub.txt");
            // No server listens on this port, so the request fails and only the cache can supply
            // the nodes.
            var cached = await service.FetchSubscriptionAsync($"http://127.0.0.1:{LocalHttpServer.FreePort()}/sub.txt");

            Assert.Equal(new[] { "A", "B", "C" }, nodes.Select(n => n.Name));
            Assert.Equal(nodes.Select(n => n.Id), cached.Select(n => n.Id));
        }
    }
}
