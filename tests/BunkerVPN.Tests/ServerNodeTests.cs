/*
 * Feeds FromUri links for each accepted scheme and checks every parsed field. It also checks that
 * vmess links, links without a port, and text that is not a URI all give null. A last test checks
 * that Id depends only on the trimmed line.
 */
using BunkerVPN.Models;
using Xunit;

namespace BunkerVPN.Tests
{
    public class ServerNodeTests
    {
        [Theory]
        [InlineData("vless://uuid@de.example:443?security=reality#%F0%9F%87%A9%F0%9F%87%AA%20Berlin", "VLESS", "de.example", 443, "🇩🇪 Berlin", "DE")]
        [InlineData("trojan://pass@tr.example:8443", "Trojan", "tr.example", 8443, "tr.example:8443", "")]
        [InlineData("ss://YWVzLTI1Ni1nY206c2VjcmV0@[2001:db8::1]:8388#SS", "Shadowsocks", "2001:db8::1", 8388, "SS", "")]
        [InlineData("hy2://pw@hy.example:4433#Hy", "Hysteria2", "hy.example", 4433, "Hy", "")]
        [InlineData("  hysteria2://pw@hy.example:4433#Hy  ", "Hysteria2", "hy.example", 4433, "Hy", "")]
        [InlineData("wireguard://key@162.159.192.1:880?publickey=pk#Cloudflare%20Warp", "WireGuard", "162.159.192.1", 880, "Cloudflare Warp", "")]
        public void FromUri_ReadsEachScheme(string line, string protocol, string server, int port, string name, string country)
        {
            var node = ServerNode.FromUri(line)!;

            Assert.Equal(protocol, node.Protocol);
            Assert.Equal(server, node.Server);
            Assert.Equal(port, node.Port);
            Assert.Equal(name, node.Name);
            Assert.Equal(country, node.CountryCode);
            Assert.Equal(line.Trim(), node.RawUri);
            Assert.Equal(protocol == "WireGuard", node.IsWarp);
        }

        [Theory]
        [InlineData("vmess://eyJhZGQiOiJ4In0=")]
        [InlineData("vless://uuid@no-port.example#NoPort")]
        [InlineData("not a uri")]
        [InlineData("")]
        public void FromUri_RejectsWhatNoTunnelIsBuiltFor(string line)
        {
            Assert.Null(ServerNode.FromUri(line));
        }

        [Fact]
        public void Id_IsStableForTheSameLineOnly()
        {
            const string line = "trojan://pass@tr.example:8443#A";

            // A leading space is trimmed before hashing, so the Id matches; appending B changes
            // the line and so changes the Id.
            Assert.Equal(ServerNode.FromUri(line)!.Id, ServerNode.FromUri(" " + line)!.Id);
            Assert.NotEqual(ServerNode.FromUri(line)!.Id, ServerNode.FromUri(line + "B")!.Id);
        }
    }
}
