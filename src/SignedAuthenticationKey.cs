using System;
using System.Text;
using System.Security.Cryptography;
using Paseto.Cryptography.Key;
using Paseto.Builder;
using System.Text.Json;
using Paseto;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace MimeTor {

    /// <summary>
    /// Builds short-lived v4.public PASETO tokens signed with the Ed25519 secret key given to the
    /// constructor.
    /// </summary>
    public class SignedAuthenticationKey
    {
        /// <summary>
        /// Version of Paseto application
        /// </summary>
        const ProtocolVersion version = ProtocolVersion.V4;

        /// <summary>
        /// Ed25519 Key
        /// </summary>
        private CryptographicKey _ed25519Key { get; set; }



        /// <summary>
        /// Store key 
        /// </summary>
        /// <param name="ed25519Key"></param>
        public SignedAuthenticationKey(CryptographicKey ed25519Key)
        {
            _ed25519Key = ed25519Key;
        }

        /// <summary>
        /// Encode MimeTor authentication header
        /// </summary>
        /// <param name="keyCid"></param>
        /// <param name="deviceCid"></param>
        /// <returns></returns>
        public string CreateAuthHeader(string keyCid, string deviceCid)
        {
            
            // 8 random bytes sent as the nonce, so tokens made within the same second still
            // differ.
            var nonce = new byte[8];

            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(nonce);
            }

            DateTime now = DateTime.UtcNow;
            // The token is valid from 30 s before issue to 3 min after, a 3.5 min window that
            // tolerates clock drift between client and server.
            DateTime notBefore = now.AddSeconds(-30); // "ago"
            DateTime exp = now.AddMinutes(3); // "in the future"


            // The footer is signed but not encrypted, and it carries the key id so the receiver
            // can pick the verifying key.
            var footer = JsonConvert.SerializeObject(new Dictionary<string, string>
            {
                {"cid", keyCid} //key CID. This is the ID of the Signing Key in Odoo used to create this Token!
            });



            var token = new PasetoBuilder()
                .Use(version, Purpose.Public)
                .WithKey(_ed25519Key.GetKeyPair().SecretKey) //used for signing and verification 
                .AddClaim("user_cid", "00000000-0000-0000-0000-000000000000") //user_id username,user email, or Odoo Cid
                .AddClaim("sub", "mimetor") //application name or appliance CID if logged into an appliance
                .AddClaim("sub_cid", deviceCid) // MimeTor CID
                .AddClaim("nonce", nonce)
                .NotBefore(notBefore) //skew so prevent coordination issues between servers
                .IssuedAt(now) //To Chrono<Utc>
                .Expiration(exp) // expires 3 minutes from now
                .AddFooter(footer)
                .Encode();



            return token;

        }
    }
}
