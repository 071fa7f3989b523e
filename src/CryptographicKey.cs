using Microsoft.Win32;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.Utilities.IO.Pem;
using Org.BouncyCastle.X509;
using Paseto.Cryptography.Key;

namespace MimeTor
{
    /// <summary>
    /// The device's Ed25519 key pair. The private key is made once and kept in the registry value
    /// DeviceKey under REG_PATH, since the management server knows the device by its public key.
    /// </summary>
    public class CryptographicKey
    {
        private readonly Ed25519PrivateKeyParameters _privateKey;

        public CryptographicKey()
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(Properties.Settings.Default.REG_PATH))
            {
                if (key.GetValue("DeviceKey") is string stored)
                {
                    _privateKey = new Ed25519PrivateKeyParameters(Convert.FromBase64String(stored), 0);
                }
                else
                {
                    _privateKey = new Ed25519PrivateKeyParameters(new SecureRandom());
                    key.SetValue("DeviceKey", Convert.ToBase64String(_privateKey.GetEncoded()));
                }
            }
        }

        public PasetoAsymmetricKeyPair GetKeyPair()
        {
            return new PasetoAsymmetricKeyPair(_privateKey.GetEncoded(), _privateKey.GeneratePublicKey().GetEncoded());
        }

        /// <summary>
        /// The public key as PEM ("PUBLIC KEY", DER SubjectPublicKeyInfo).
        /// </summary>
        public string ConvertToDerAndReturnPem()
        {
            var publicKeyInfo = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_privateKey.GeneratePublicKey());
            using (var writer = new StringWriter())
            {
                new PemWriter(writer).WriteObject(new PemObject("PUBLIC KEY", publicKeyInfo.GetDerEncoded()));
                return writer.ToString();
            }
        }
    }
}
