/*
 * Generates sing-box JSON from links through ServerNode.FromUri and inspects the parsed result.
 * The tests expect the proxy outbound to be first in outbounds. They also expect a tun inbound
 * only in TUN mode, and each link's credentials in their unescaped form.
 */
using System.Text.Json;
using BunkerVPN.Models;
using BunkerVPN.Services;
using Xunit;

namespace BunkerVPN.Tests
{
    public class ConfigGeneratorTests
    {
        /// <summary>
        /// The null-forgiving operator means every line given here must be a link FromUri accepts.
        /// </summary>
        private static JsonElement Generate(string line, AppSettings settings) =>
            JsonDocument.Parse(ConfigGenerator.GenerateSingBoxConfig(ServerNode.FromUri(line)!, settings)).RootElement;

        [Fact]
        public void TunWithGameBooster_HasTunInboundAndRealityOutbound()
        {
            // Reality parameters travel in the query: pbk becomes the public key, with sid and sni
            // alongside.
            var config = Generate("vless://uuid-1@de.example:443?security=reality&pbk=PUBKEY&sid=ab&sni=www.example.com#DE",
                new AppSettings { VpnMode = "TUN", GameBoosterMode = true });

            var tun = config.GetProperty("inbounds").EnumerateArray().Single(i => i.GetProperty("type").GetString() == "tun");
            // With GameBoosterMode on, the test expects exactly one tun inbound, and its mtu must
            // be 1340.
            Assert.Equal(1340, tun.GetProperty("mtu").GetInt32());
            var proxy = config.GetProperty("outbounds")[0];
            Assert.Equal("vless", proxy.GetProperty("type").GetString());
            Assert.Equal("uuid-1", proxy.GetProperty("uuid").GetString());
            Assert.Equal("PUBKEY", proxy.GetProperty("tls").GetProperty("reality").GetProperty("public_key").GetString());
        }

        [Fact]
        public void SystemProxyShadowsocks_HasNoTunAndTheUriCredentials()
        {
            // A default AppSettings uses SystemProxy mode, so no tun inbound is expected.
            var config = Generate("ss://Y2hhY2hhMjAtaWV0Zi1wb2x5MTMwNTpzM2NyZXQ=@ss.example:8388#SS", new AppSettings());

            Assert.DoesNotContain(config.GetProperty("inbounds").EnumerateArray(), i => i.GetProperty("type").GetString() == "tun");
            var proxy = config.GetProperty("outbounds")[0];
            Assert.Equal("shadowsocks", proxy.GetProperty("type").GetString());
            Assert.Equal("chacha20-ietf-poly1305", proxy.GetProperty("method").GetString());
            Assert.Equal("s3cret", proxy.GetProperty("password").GetString());
            Assert.Equal(8388, proxy.GetProperty("server_port").GetInt32());
        }

        /// <summary>
        /// Each link percent-encodes reserved characters in its credential, and the outbound must
        /// hold them decoded: %40 becomes @, %23 becomes #, %2F becomes /, %3D becomes =, and %3A
        /// becomes :.
        /// </summary>
        [Theory]
        [InlineData("ss://YWVzLTI1Ni1nY206YWI-P34@ss.example:8388#SS", "password", "ab>?~")]
        [InlineData("wireguard://aB+cD%2FeF%3D@162.159.192.1:880?publickey=pk#WARP", "private_key", "aB+cD/eF=")]
        [InlineData("trojan://p%40ss%23@tr.example:443#TR", "password", "p@ss#")]
        [InlineData("hy2://pw%3A1@hy.example:4433#HY", "password", "pw:1")]
        public void Outbound_TakesTheLinkCredentialsUnescaped(string line, string field, string expected)
        {
            var proxy = Generate(line, new AppSettings()).GetProperty("outbounds")[0];

            Assert.Equal(expected, proxy.GetProperty(field).GetString());
        }
    }
}
