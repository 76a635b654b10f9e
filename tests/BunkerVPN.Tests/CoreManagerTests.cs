/*
 * Starts the real core through CoreManager, then stops it. A vless node must produce a config file
 * in the temp folder naming its host and a log line naming host:port within ten seconds. After
 * Stop, IsRunning must be false and CoreExited must fire. A link that gets no tunnel must make
 * StartAsync return false and leave nothing running.
 */
using System.Collections.Concurrent;
using System.IO;
using BunkerVPN.Models;
using BunkerVPN.Services;
using Xunit;

namespace BunkerVPN.Tests
{
    public class CoreManagerTests
    {
        [Fact]
        public async Task Connect_RunsTheCoreWithTheNodeConfig_AndStopEndsIt()
        {
            var core = new CoreManager();
            // Log lines may arrive on another thread; BlockingCollection lets the test wait for
            // them.
            var logs = new BlockingCollection<string>();
            var exited = new TaskCompletionSource();
            core.LogReceived += logs.Add;
            core.CoreExited += () => exited.TrySetResult();
            var node = ServerNode.FromUri("vless://uuid@nl.example:8443?security=tls#NL")!;

            Assert.True(await core.StartAsync(node, new AppSettings()));
            Assert.True(core.IsRunning);
            Assert.Contains("nl.example", await File.ReadAllTextAsync(Path.Combine(Path.GetTempPath(), "bunker_singbox_config.json")));
            // Blocks until a matching line arrives. The token cancels the wait after 10 seconds,
            // which throws OperationCanceledException instead of hanging.
            Assert.Contains(logs.GetConsumingEnumerable(new CancellationTokenSource(10_000).Token), l => l.Contains("nl.example:8443"));

            core.Stop();
            Assert.False(core.IsRunning);
            // CoreExited can fire after Stop returns, so it is awaited separately, with its own
            // limit.
            await exited.Task.WaitAsync(TimeSpan.FromSeconds(10));
        }

        [Fact]
        public async Task Connect_ToALinkWithNoTunnelBuilt_FailsAndStartsNoCore()
        {
            var core = new CoreManager();
            // Built by hand because FromUri returns null for a vmess link.
            var node = new ServerNode { Name = "VM", Protocol = "VMess", Server = "vm.example", Port = 443, RawUri = "vmess://eyJhZGQiOiJ4In0=" };

            Assert.False(await core.StartAsync(node, new AppSettings()));
            Assert.False(core.IsRunning);
        }
    }
}
