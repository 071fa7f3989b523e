// Stand-in for the Paseto.Core package (not served by NuGet here): the members that
// SignedAuthenticationKey and CryptographicKey call. Encode makes a real v4.public token: an Ed25519
// signature (BouncyCastle) over the pre-authentication encoding of header, claims and footer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Math.EC.Rfc8032;
using Paseto.Cryptography.Key;

namespace Paseto
{
    public enum ProtocolVersion { V4 }

    public enum Purpose { Public }
}

namespace Paseto.Cryptography.Key
{
    /// <summary>
    /// Raw key bytes: a 32-byte Ed25519 seed for a secret key, 32 bytes for a public key.
    /// </summary>
    public class PasetoKey
    {
        public PasetoKey(byte[] key) { Key = key; }

        public byte[] Key { get; }
    }

    public class PasetoAsymmetricKeyPair
    {
        public PasetoAsymmetricKeyPair(byte[] secretKey, byte[] publicKey)
        {
            SecretKey = new PasetoKey(secretKey);
            PublicKey = new PasetoKey(publicKey);
        }

        public PasetoKey SecretKey { get; }

        public PasetoKey PublicKey { get; }
    }
}

namespace Paseto.Builder
{
    public class PasetoBuilder
    {
        private const string Header = "v4.public.";
        private readonly Dictionary<string, object> _claims = new Dictionary<string, object>();
        private PasetoKey _key;
        private string _footer = "";

        public PasetoBuilder Use(ProtocolVersion version, Purpose purpose) => this;

        public PasetoBuilder WithKey(PasetoKey key)
        {
            _key = key;
            return this;
        }

        public PasetoBuilder AddClaim(string name, object value)
        {
            _claims[name] = value;
            return this;
        }

        public PasetoBuilder NotBefore(DateTime time) => AddClaim("nbf", Iso8601(time));

        public PasetoBuilder IssuedAt(DateTime time) => AddClaim("iat", Iso8601(time));

        public PasetoBuilder Expiration(DateTime time) => AddClaim("exp", Iso8601(time));

        public PasetoBuilder AddFooter(string footer)
        {
            _footer = footer;
            return this;
        }

        /// <summary>
        /// v4.public.base64url(message || signature)[.base64url(footer)]
        /// </summary>
        public string Encode()
        {
            if (_key == null)
                throw new InvalidOperationException("No signing key given");
            byte[] message = JsonSerializer.SerializeToUtf8Bytes(_claims);
            byte[] footer = Encoding.UTF8.GetBytes(_footer);
            byte[] preAuth = PreAuthEncode(Encoding.UTF8.GetBytes(Header), message, footer, new byte[0]);
            byte[] signature = new byte[Ed25519.SignatureSize];
            Ed25519.Sign(_key.Key, 0, preAuth, 0, preAuth.Length, signature, 0);

            byte[] body = new byte[message.Length + signature.Length];
            message.CopyTo(body, 0);
            signature.CopyTo(body, message.Length);
            string token = Header + Base64Url(body);
            return footer.Length > 0 ? token + "." + Base64Url(footer) : token;
        }

        private static string Iso8601(DateTime time) => time.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'+00:00'");

        private static string Base64Url(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

        /// <summary>
        /// PAE: the piece count, then each piece's length and bytes, every number a little-endian
        /// 64-bit word with its top bit clear.
        /// </summary>
        private static byte[] PreAuthEncode(params byte[][] pieces)
        {
            using (var stream = new MemoryStream())
            {
                stream.Write(BitConverter.GetBytes((ulong)pieces.Length & long.MaxValue), 0, 8);
                foreach (var piece in pieces)
                {
                    stream.Write(BitConverter.GetBytes((ulong)piece.Length & long.MaxValue), 0, 8);
                    stream.Write(piece, 0, piece.Length);
                }
                return stream.ToArray();
            }
        }
    }
}
