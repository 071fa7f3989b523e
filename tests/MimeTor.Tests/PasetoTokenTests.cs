/*
 * Checks the PASETO header that SignedAuthenticationKey makes with a CryptographicKey. It verifies
 * the token on its own here, with BouncyCastle's Ed25519Signer and the PEM public key, rather than
 * through the code that encoded it. It also checks that each new CryptographicKey yields the same
 * public key.
 */
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Xunit;

namespace MimeTor.Tests
{
    public class PasetoTokenTests
    {
        [Fact]
        public void TokenVerifiesWithThePemPublicKeyAndFailsOnceAltered()
        {
            var key = new CryptographicKey();
            // Split on dots the token gives "v4", "public", body and footer. parts[2] and parts[3]
            // below rely on the footer being present.
            string token = new SignedAuthenticationKey(key).CreateAuthHeader("key-cid", "device-cid");
            var publicKey = (Ed25519PublicKeyParameters)new PemReader(new StringReader(key.ConvertToDerAndReturnPem())).ReadObject();

            Assert.True(Verify(token, publicKey));
            string[] parts = token.Split('.');
            // The footer carries the key cid as compact JSON.
            Assert.Equal("{\"cid\":\"key-cid\"}", Encoding.UTF8.GetString(FromBase64Url(parts[3])));
            // Switching the first body character between A and B changes the leading bits of the
            // first claims byte, so the signature must no longer verify.
            parts[2] = (parts[2][0] == 'A' ? "B" : "A") + parts[2].Substring(1);
            Assert.False(Verify(string.Join(".", parts), publicKey));
        }

        [Fact]
        public void TheKeySurvivesANewCryptographicKey()
        {
            // Equal PEMs from two instances mean the second did not produce a different key pair.
            Assert.Equal(new CryptographicKey().ConvertToDerAndReturnPem(), new CryptographicKey().ConvertToDerAndReturnPem());
        }

        /// <summary>
        /// v4.public: the body is the claims followed by a 64-byte Ed25519 signature over
        /// PAE("v4.public.", claims, footer, "").
        /// </summary>
        private static bool Verify(string token, Ed25519PublicKeyParameters publicKey)
        {
            string[] parts = token.Split('.');
            byte[] body = FromBase64Url(parts[2]);
            // The last 64 bytes are the signature, and everything before them is the claims JSON.
            byte[] message = body.Take(body.Length - 64).ToArray();
            var pieces = new[] { Encoding.UTF8.GetBytes("v4.public."), message, FromBase64Url(parts[3]), new byte[0] };
            // BitConverter writes each number in the machine's byte order. With four pieces, the
            // encoding starts with the count 4, then each length followed by its bytes.
            var preAuth = new List<byte>(BitConverter.GetBytes((ulong)pieces.Length));
            foreach (var piece in pieces)
            {
                preAuth.AddRange(BitConverter.GetBytes((ulong)piece.Length));
                preAuth.AddRange(piece);
            }
            var verifier = new Ed25519Signer();
            verifier.Init(false, publicKey);
            verifier.BlockUpdate(preAuth.ToArray(), 0, preAuth.Count);
            return verifier.VerifySignature(body.Skip(body.Length - 64).ToArray());
        }

        private static byte[] FromBase64Url(string text)
        {
            string base64 = text.Replace('-', '+').Replace('_', '/');
            // Puts back the stripped padding. (4 - length % 4) % 4 is 0 for a multiple of 4, else
            // 1 to 3; for example, 22 characters get 2 '='.
            return Convert.FromBase64String(base64.PadRight(base64.Length + (4 - base64.Length % 4) % 4, '='));
        }
    }
}
