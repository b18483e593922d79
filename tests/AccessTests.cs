/*
 * Tests the device client against the local control server that ControlStandIn launches: request
 * signing, activation, keeping key and session in a folder, token refresh, a logout seen by
 * another instance, and falling back to the second origin. Every test but the signing one starts
 * that server on fixed loopback addresses, so the assembly attribute turns off parallel runs.
 * Sessions live only in the server's memory, so each test activates within one server lifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Org.BouncyCastle.Security;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Almerio.Tests {
    public class AccessTests {
        // A code of the stand-in's data file, granted PL, GB and DE.
        const string Code = "ALMR-7K2Q-9XWD-4M8P";

        /// <summary>
        /// Country of each profile in catalog order; the server lists profiles in the order the
        /// code's grant names them, so the array equality checks below also test that order.
        /// </summary>
        static string[] Countries(Dictionary<string, object> catalog) {
            return ((IEnumerable)catalog["profiles"]).Cast<Dictionary<string, object>>().Select(x => new Location(x).Country).ToArray();
        }

        [Fact]
        public void SignatureVerifiesWithThePublicKey() {
            using (var access = new Access(ControlStandIn.NewFolder())) {
                byte[] body = Encoding.UTF8.GetBytes("{\"code\":\"x\"}");
                // A fixed time and nonce make the expected message known in advance; no server is
                // started for this test.
                byte[] der = Convert.FromBase64String(access.Signature("POST", "/v1/activate", "1700000000", "nonce", body));
                string digest;
                // Lowercase hex of the body's SHA-256, the same digest the server puts on the last
                // line of the signed message.
                using (SHA256 sha = SHA256.Create()) digest = BitConverter.ToString(sha.ComputeHash(body)).Replace("-", "").ToLowerInvariant();
                Func<string, bool> verifies = message => {
                    var verifier = SignerUtilities.GetSigner("SHA-256withECDSA");
                    // PublicKey() is read as base64 SubjectPublicKeyInfo, the form the server
                    // imports too, and the signature as DER.
                    verifier.Init(false, PublicKeyFactory.CreateKey(Convert.FromBase64String(access.PublicKey())));
                    byte[] bytes = Encoding.UTF8.GetBytes(message);
                    verifier.BlockUpdate(bytes, 0, bytes.Length);
                    return verifier.VerifySignature(der);
                };
                Assert.True(verifies("POST\n/v1/activate\n1700000000\nnonce\n" + digest));
                // Changing only the path must fail verification, so the path is bound into what is
                // signed.
                Assert.False(verifies("POST\n/v1/refresh\n1700000000\nnonce\n" + digest));
            }
        }

        [Fact]
        public void ActivatedDeviceKeepsKeyAndSessionUntilLogout() {
            string folder = ControlStandIn.NewFolder();
            using (new ControlStandIn()) {
                string key;
                using (var access = new Access(folder)) {
                    access.Activate(Code);
                    key = access.PublicKey();
                    Assert.Equal(new[] { "PL", "GB", "DE" }, Countries(access.Catalog()));
                }
                // A new instance on the same folder must come back active with the same key; the
                // server keeps running between instances because its sessions exist only in
                // memory.
                using (var access = new Access(folder)) {
                    Assert.True(access.Active);
                    Assert.Equal(key, access.PublicKey());
                    Assert.Equal(new[] { "PL", "GB", "DE" }, Countries(access.Catalog()));
                    access.Logout();
                }
                // After logout the folder still holds the device key but no longer an active
                // session.
                using (var access = new Access(folder)) {
                    Assert.False(access.Active);
                    Assert.Equal(key, access.PublicKey());
                }
            }
        }

        [Fact]
        public void UnknownCodeIsRefused() {
            using (new ControlStandIn())
            using (var access = new Access(ControlStandIn.NewFolder())) {
                // The server answers 400 for a code absent from its data, and the test requires
                // this IOException message and no activation.
                Assert.Equal("Проверьте код активации.", Assert.Throws<IOException>(() => access.Activate("ALMR-0000-0000-0000")).Message);
                Assert.False(access.Active);
            }
        }

        [Fact]
        public void ExpiredAccessTokenIsRefreshed() {
            // Tokens last two seconds and the server compares whole Unix seconds: issued at second
            // t, Expires is t+2, and after the 3 s sleep Now() is at least t+3, so the old access
            // token is refused and the catalog comes back only through a refresh.
            using (new ControlStandIn(accessSeconds: 2))
            using (var access = new Access(ControlStandIn.NewFolder())) {
                access.Activate(Code);
                Thread.Sleep(3000);
                Assert.Equal(3, Countries(access.Catalog()).Length);
            }
        }

        [Fact]
        public void SessionEndedElsewhereIsDeniedAndCleared() {
            string folder = ControlStandIn.NewFolder();
            using (new ControlStandIn())
            using (var first = new Access(folder)) {
                first.Activate(Code);
                // The second instance loads the same session from the folder before the first ends
                // it; the server then refuses both its tokens, and the test requires AccessDenied
                // and the shared state cleared.
                using (var second = new Access(folder)) {
                    first.Logout();
                    Assert.Throws<AccessDenied>(() => second.Catalog());
                    Assert.False(second.Active);
                }
            }
        }

        [Fact]
        public void BackupOriginServesWhenTheFirstIsDown() {
            using (var access = new Access(ControlStandIn.NewFolder())) {
                // No server is up yet, so both origins fail; ThrowsAny also accepts subclasses of
                // IOException.
                Assert.Equal("Сервер управления AlmeRio временно недоступен.", Assert.ThrowsAny<IOException>(() => access.Activate(Code)).Message);
                using (new ControlStandIn("https://127.0.0.3:443")) {
                    access.Activate(Code);
                    Assert.Equal(3, Countries(access.Catalog()).Length);
                }
            }
        }
    }
}
