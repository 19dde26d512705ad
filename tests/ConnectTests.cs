/*
 * Unit tests for turning a stored device profile into engine and routing configuration, plus key
 * generation and a refused connect. Profile returns a fresh, valid profile on each call. A test
 * can change one field and expect the builders to reject or adjust it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Xunit;

namespace Allarel.Tests
{
    public class ConnectTests
    {
        static Dictionary<string, object> Profile()
        {
            return new Dictionary<string, object> {
                { "account_id", 7 }, { "node_id", 1 }, { "token", "device-token" },
                { "private_key", "yAup8SN+mJEFao15oed8vzBId+xv2aVTQvLJtJ7mBbs=" }, { "public_key", "JYYoTlANTu2SbWpyT7q/sCgt43vT5I1OEUli9u0QaWn=" },
                { "address", "10.77.0.2/32" }, { "endpoint", "hk1.vpn.example:51820" }, { "dns", "1.1.1.1" }, { "mtu", 1380 }, { "allowed_ips", "0.0.0.0/0, ::/0" } };
        }

        [Fact]
        public async Task NewKeysGiveThePublicKeyOfThePrivateKey()
        {
            var keys = await Engine.NewKeys();
            // Needs the wg tool on the PATH. Its pubkey command reads a private key on stdin and
            // prints the matching public key.
            var wg = Process.Start(new ProcessStartInfo("wg", "pubkey") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
            wg.StandardInput.WriteLine(Json.Text(keys, "private_key"));
            wg.StandardInput.Close();
            Assert.Equal(wg.StandardOutput.ReadToEnd().Trim(), Json.Text(keys, "public_key_local"));
        }

        [Fact]
        public void SmartAndGlobalRouting()
        {
            foreach (bool smart in new[] { true, false })
            {
                // Both modes are checked. In each, the final route and the DNS server go through
                // the node and IPv6 is rejected. Only smart mode adds the process rule and the
                // domain list.
                var managed = RoutingConfig.Build(Profile(), smart, "engine", 19091, "secret");
                var config = Json.Read(managed);
                Assert.Equal("node", Json.Text(Json.Map(config, "route"), "final"));
                Assert.Equal("remote", Json.Text(Json.Map(config, "dns"), "final"));
                Assert.Contains("{\"ip_version\":6,\"action\":\"reject\"}", managed);
                Assert.Contains("\"mtu\":1380", managed);
                Assert.Equal(smart, managed.Contains("WeChat.exe"));
                Assert.Equal(smart, managed.Contains("cn-domains"));
                Assert.DoesNotContain("\"final\":\"direct\"", managed);
            }
        }

        [Fact]
        public void RoutingRefusesBadNodeValues()
        {
            // Each case breaks one field: an address wider than /32, an endpoint without a port,
            // and a DNS value with a newline that would add a line to the generated config.
            foreach (var bad in new[] { new[] { "address", "10.77.0.2/24" }, new[] { "endpoint", "hk1.vpn.example" }, new[] { "dns", "1.1.1.1\nPostUp = bad" } })
            {
                var profile = Profile();
                profile[bad[0]] = bad[1];
                Assert.ThrowsAny<IOException>(() => RoutingConfig.Build(profile, true, "engine", 19091, "secret"));
            }
        }

        [Fact]
        public void MtuOutsideTheRangeFallsBackTo1280()
        {
            var profile = Profile();
            // 1500 lies outside the accepted range, while the profile's 1380 passes through
            // unchanged, so the builder substitutes 1280.
            profile["mtu"] = 1500;
            Assert.Contains("\"mtu\":1280", RoutingConfig.Build(profile, false, "engine", 19091, "secret"));
        }

        [Fact]
        public void EngineConfigOfTheProfile()
        {
            var config = Engine.Config(Profile());
            // Engine.Config emits the interface and peer fields in this order, separated by bare
            // newlines.
            Assert.Contains("Address = 10.77.0.2/32\nDNS = 1.1.1.1\nMTU = 1380\n[Peer]\nPublicKey = JYYoTlANTu2SbWpyT7q/sCgt43vT5I1OEUli9u0QaWn=", config);
            Assert.Contains("Endpoint = hk1.vpn.example:51820\nAllowedIPs = 0.0.0.0/0, ::/0\n", config);
            var profile = Profile();
            profile["public_key"] = "";
            Assert.ThrowsAny<IOException>(() => Engine.Config(profile));
        }

        [Fact]
        public async Task RoutingConnectRefusesAnEngineWithoutTheVendorFiles()
        {
            await Assert.ThrowsAnyAsync<IOException>(() => Routing.Connect(Profile(), "smart"));
            // 7 is the account_id of Profile, so a failed connect must leave no running session
            // for that account.
            Assert.False(Routing.Running(7));
        }
    }
}
