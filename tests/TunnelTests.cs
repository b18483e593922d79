/*
 * Tests how a server profile becomes a location label and a tunnel configuration, and that the
 * tunnel process starts, stops and refuses a profile of the wrong form. Profiles come straight
 * from the control server's data.json rather than over the network, so no server runs in these
 * tests.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Almerio.Tests {
    public class TunnelTests {
        // The stand-in's profiles: PL, GB, DE.
        static Dictionary<string, object>[] Profiles() {
            // Parsed anew on every call, so a test that edits a profile changes only its own copy.
            var data = Access.Codec.Deserialize<Dictionary<string, object>>(File.ReadAllText(Path.Combine(ControlStandIn.Root, "stubs/control/data.json")));
            return ((IEnumerable)data["profiles"]).Cast<Dictionary<string, object>>().ToArray();
        }

        [Fact]
        public void LocationNamesCountryAndCity() {
            var profile = Profiles()[0];
            Assert.Equal("Польша · Варшава", new Location(profile).ToString());
            // A city of only whitespace drops both separator and city, leaving the country alone.
            profile["city"] = " ";
            Assert.Equal("Польша", new Location(profile).ToString());
        }

        [Fact]
        public void ConfigCarriesTheProfileIntoTheTunnel() {
            // Index 2 is the DE profile; Config must carry its outbound fields over unchanged and
            // add exactly one inbound with a fixed interface name.
            var config = Tunnel.Config(Profiles()[2]);
            var vpn = ((Dictionary<string, object>[])config["outbounds"]).Single();
            Assert.Equal("203.0.113.30", vpn["server"]);
            Assert.Equal(8443, vpn["server_port"]);
            Assert.Equal("0802c882-6f00-412e-a716-5a85c27298f8", vpn["uuid"]);
            var tls = (Dictionary<string, object>)vpn["tls"];
            Assert.Equal("www.example.net", tls["server_name"]);
            Assert.Equal("98383b1a", ((Dictionary<string, object>)tls["reality"])["short_id"]);
            var inbound = ((IEnumerable)config["inbounds"]).Cast<Dictionary<string, object>>().Single();
            Assert.Equal("AlmeRio VPN", inbound["interface_name"]);
        }

        [Fact]
        public void StartRunsSingBoxUntilStop() {
            using (var tunnel = new Tunnel()) {
                tunnel.Start(Profiles()[1]);
                // The pause gives the child process time to come up or exit before Running is
                // read; Stop must take effect before it returns.
                Thread.Sleep(1500);
                Assert.True(tunnel.Running);
                tunnel.Stop();
                Assert.False(tunnel.Running);
            }
        }

        [Fact]
        public void ProfileOfWrongFormStartsNothing() {
            var profile = Profiles()[0];
            var vless = ((IEnumerable)((Dictionary<string, object>)profile["config"])["outbounds"]).Cast<Dictionary<string, object>>().Single();
            // An unsupported flow on the nested outbound is enough for Start to refuse the whole
            // profile before anything runs.
            vless["flow"] = "none";
            using (var tunnel = new Tunnel()) {
                Assert.Equal("Профиль сервера имеет неподдерживаемый формат.", Assert.Throws<IOException>(() => tunnel.Start(profile)).Message);
                Assert.False(tunnel.Running);
            }
        }
    }
}
