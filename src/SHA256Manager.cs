/*
 * Computes an HMAC-SHA256 of text keyed by key, both encoded as ASCII, and returns the digest as
 * 64 lowercase hex characters.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace MimeTor {
    /// <summary>
    /// Implementation of HMAC SHA-256.
    /// </summary>
    class SHA256Manager
    {

        public static string getHash(string text, string key)
        {
            
            // ASCIIEncoding turns each non-ASCII character into '?', so inputs that differ only in
            // such characters hash the same.
            var encoding = new ASCIIEncoding();

            byte[] keyByte = encoding.GetBytes(key);
            byte[] messageBytes = encoding.GetBytes(text);
            using (var hmacsha256 = new HMACSHA256(keyByte))
            {
                byte[] hashmessage = hmacsha256.ComputeHash(messageBytes);
                return BitConverter.ToString(hashmessage).Replace("-", "").ToLower();
            }
        }
    }

}
