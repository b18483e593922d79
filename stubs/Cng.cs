// Stand-in for Windows CNG (ECDsaCng, CngKey, CngKeyBlobFormat): Mono's ECDsaCng throws NotImplementedException,
// so off Windows the build compiles this file instead. Only the members that Access calls; the ECDSA P-256 work
// is done by BouncyCastle. Blobs are laid out as CNG's: magic and key length (8 bytes), then X and Y, and D in
// the private blob. SignHash returns r then s, 32 bytes each.
using System;
using System.Linq;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Math.EC;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities;

namespace Almerio {
    internal sealed class CngKeyBlobFormat {
        internal static readonly CngKeyBlobFormat EccPublicBlob = new CngKeyBlobFormat(0x31534345);
        internal static readonly CngKeyBlobFormat EccPrivateBlob = new CngKeyBlobFormat(0x32534345);
        internal readonly int Magic;
        private CngKeyBlobFormat(int magic) { Magic = magic; }
    }

    internal sealed class CngKey : IDisposable {
        internal static readonly ECDomainParameters Curve = new ECDomainParameters(NistNamedCurves.GetByName("P-256"));
        internal readonly ECPrivateKeyParameters Private;

        internal CngKey(ECPrivateKeyParameters key) { Private = key; }

        /// <summary>
        /// Only a 104-byte P-256 private blob is accepted in this stub, while CngKey.Import also
        /// takes public blobs.
        /// </summary>
        internal static CngKey Import(byte[] blob, CngKeyBlobFormat format) {
            if (format != CngKeyBlobFormat.EccPrivateBlob || blob.Length != 104 ||
                BitConverter.ToInt32(blob, 0) != format.Magic || BitConverter.ToInt32(blob, 4) != 32) {
                throw new System.Security.Cryptography.CryptographicException("Неверный формат ключа.");
            }
            return new CngKey(new ECPrivateKeyParameters(new BigInteger(1, blob, 72, 32), Curve));
        }

        internal byte[] Export(CngKeyBlobFormat format) {
            ECPoint point = Curve.G.Multiply(Private.D).Normalize();
            var parts = new[] { point.AffineXCoord.ToBigInteger(), point.AffineYCoord.ToBigInteger(), Private.D };
            return BitConverter.GetBytes(format.Magic).Concat(BitConverter.GetBytes(32))
                .Concat(parts.Take(format == CngKeyBlobFormat.EccPrivateBlob ? 3 : 2).SelectMany(x => BigIntegers.AsUnsignedByteArray(32, x)))
                .ToArray();
        }

        public void Dispose() { }
    }

    internal sealed class ECDsaCng : IDisposable {
        internal readonly CngKey Key;

        internal ECDsaCng(CngKey key) { Key = key; }

        /// <summary>
        /// Only 256 is accepted in this stub, while ECDsaCng also makes P-384 and P-521 keys.
        /// </summary>
        internal ECDsaCng(int keySize) {
            if (keySize != 256) {
                throw new NotSupportedException();
            }
            var generator = new ECKeyPairGenerator();
            generator.Init(new ECKeyGenerationParameters(CngKey.Curve, new SecureRandom()));
            Key = new CngKey((ECPrivateKeyParameters)generator.GenerateKeyPair().Private);
        }

        internal byte[] SignHash(byte[] hash) {
            var signer = new ECDsaSigner();
            signer.Init(true, new ParametersWithRandom(Key.Private, new SecureRandom()));
            return signer.GenerateSignature(hash).SelectMany(x => BigIntegers.AsUnsignedByteArray(32, x)).ToArray();
        }

        public void Dispose() { }
    }
}
