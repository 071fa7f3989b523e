using System.Security.Cryptography;
using System.Text;

namespace MimeTor
{
    /// <summary>
    /// Reads the encrypted values of config.ini. Each value is Base64 of a 16-byte IV followed by
    /// the AES-256-CBC (PKCS7) cipher text of the UTF-8 plain value, under the key below; whoever
    /// writes config.ini (the management server, the installer) uses the same scheme.
    /// </summary>
    public static class EncryptionManager
    {
        private static readonly byte[] key = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("MimeTor config.ini"));

        public static string decrypt(string cipherText)
        {
            byte[] data = Convert.FromBase64String(cipherText);
            using (var aes = Aes.Create())
            {
                aes.Key = key;
                aes.IV = data.Take(16).ToArray();
                using (var decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
                }
            }
        }
    }
}
