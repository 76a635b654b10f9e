/*
 * Checks PingService with a real loopback listener and with cases that cannot connect. The tests
 * expect a reachable node to get a ping of 0 or more, and a blank host or closed port to get -1.
 * Progress is reported once per node.
 */
using System.Net;
using System.Net.Sockets;
using BunkerVPN.Models;
using BunkerVPN.Services;
using Xunit;

namespace BunkerVPN.Tests
{
    public class PingServiceTests
    {
        [Fact]
        public async Task TestAllNodes_SetsEachPing_AndReportsEachNode()
        {
            // The open listener completes the TCP connect, so this node should get a measured
            // ping.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var up = new ServerNode { Server = "127.0.0.1", Port = ((IPEndPoint)listener.LocalEndpoint).Port, Protocol = "VLESS" };
            var blank = new ServerNode { Server = "", Port = 443, Protocol = "VLESS" };
            int progress = 0;

            // The callback may run on several threads at once, so the count uses Interlocked.
            await PingService.TestAllNodesAsync(new[] { up, blank }, () => Interlocked.Increment(ref progress));
            listener.Stop();

            Assert.True(up.PingMs >= 0);
            Assert.Equal(-1, blank.PingMs);
            Assert.Equal(2, progress);
        }

        [Fact]
        public async Task TcpPing_ToAClosedPort_IsMinusOne()
        {
            // Nothing listens on a freshly freed port, so the connect is refused and the result
            // must be -1.
            Assert.Equal(-1, await PingService.TestTcpPingAsync("127.0.0.1", LocalHttpServer.FreePort()));
        }
    }
}
