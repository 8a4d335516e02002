/*
 * Checks the JWTs that CloudIoTCoreCtrlBase.CreateJwt builds. The header and claims are decoded
 * from base64url and compared, and the signature is verified with BouncyCastle against the
 * matching public key: RS256 from PKCS#1 and PKCS#8 RSA keys, and ES256 from an EC key. The last
 * test checks the error codes for a non-key file, a key that doesn't match the algorithm, an
 * unknown algorithm and an unusable expiry.
 */
using System;
using System.IO;
using System.Text;
using Newtonsoft.Json.Linq;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Xunit;
using E = CaoProvGoogleCloudIoTCore.ErrorManager.ErrorCode;

namespace CaoProvGoogleCloudIoTCore.Tests
{
    public class JwtTests
    {
        private static CloudIoTCoreCtrlBase Transport(string jwtExpire)
        {
            // jwtExpire is in minutes: "30" yields exp minus iat of 1800 seconds, which
            // AssertSigned checks.
            return new CloudIoTCoreCtrlBase(null, new CloudIoTCoreDefine.CONNECT_PARAM { jwtExpire = jwtExpire });
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Base64url drops padding, and (4 - length % 4) % 4 restores it; for example, a
            // 43-character segment gets one '=' and a 44-character one gets none.
            return Convert.FromBase64String(base64 + new string('=', (4 - base64.Length % 4) % 4));
        }

        /// <summary>
        /// Checks the header, the claims and the signature against the public key openssl wrote.
        /// </summary>
        private static void AssertSigned(string jwt, string alg, string signerName, string publicKeyFile)
        {
            string[] parts = jwt.Split('.');
            JObject header = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[0])));
            JObject claims = JObject.Parse(Encoding.UTF8.GetString(FromBase64Url(parts[1])));
            Assert.Equal(alg, (string)header["alg"]);
            Assert.Equal("JWT", (string)header["typ"]);
            Assert.Equal("p1", (string)claims["aud"]);
            Assert.Equal(30 * 60, (long)claims["exp"] - (long)claims["iat"]);
            // iat must fall within the last minute, so the token was made during this test.
            Assert.InRange((long)claims["iat"], DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60, DateTimeOffset.UtcNow.ToUnixTimeSeconds());

            ISigner verifier = SignerUtilities.GetSigner(signerName);
            verifier.Init(false, (AsymmetricKeyParameter)new PemReader(File.OpenText(Bridges.Key(publicKeyFile))).ReadObject());
            byte[] signed = Encoding.ASCII.GetBytes(parts[0] + "." + parts[1]);
            verifier.BlockUpdate(signed, 0, signed.Length);
            Assert.True(verifier.VerifySignature(FromBase64Url(parts[2])));
        }

        [Fact]
        public void Rs256FromPkcs1AndPkcs8Keys()
        {
            AssertSigned(Transport("30").CreateJwt("p1", Bridges.Key("rsa_private.pem"), "1"), "RS256", "SHA-256withRSA", "rsa_public.pem");
            AssertSigned(Transport("30").CreateJwt("p1", Bridges.Key("rsa_private_pkcs8.pem"), "1"), "RS256", "SHA-256withRSA", "rsa_public.pem");
        }

        [Fact]
        public void Es256FromSec1Key()
        {
            string jwt = Transport("30").CreateJwt("p1", Bridges.Key("ec_private.pem"), "2");
            // An ES256 signature in a JWT is the raw 32-byte r and 32-byte s joined, not DER,
            // hence 64 bytes and the PLAIN-ECDSA verifier.
            Assert.Equal(64, FromBase64Url(jwt.Split('.')[2]).Length);
            AssertSigned(jwt, "ES256", "SHA-256withPLAIN-ECDSA", "ec_public.pem");
        }

        [Fact]
        public void ErrorsHaveTheirOwnCodes()
        {
            Assert.Equal(E.PrivateKeyFileIllegal, Bridges.Refused(() => Transport("30").CreateJwt("p1", Bridges.Key("ca.crt"), "1")).HResult);
            CloudIoTCoreException wrongKind = Bridges.Refused(() => Transport("30").CreateJwt("p1", Bridges.Key("rsa_private.pem"), "2"));
            Assert.Equal(E.PrivateKeyFileIllegal, wrongKind.HResult);
            Assert.Equal("PrivateKeyFile is invalid format", wrongKind.Message);
            Assert.Equal(E.EncryptionAlgorithmIncorrect, Bridges.Refused(() => Transport("30").CreateJwt("p1", Bridges.Key("rsa_private.pem"), "3")).HResult);
            // A jwtExpire that is not a number fails while the token is built and gets its own
            // code.
            Assert.Equal(E.FailedToCreateJWT, Bridges.Refused(() => Transport("soon").CreateJwt("p1", Bridges.Key("ec_private.pem"), "2")).HResult);
        }
    }
}
