// Stand-in for the maker's library Obrotro.CloudServices.Security.Cryptography, which no registry
// serves: it makes a real new RSA 2048-bit key pair and writes each key as RSA XML text.
using System.Security.Cryptography;

namespace Obrotro.CloudServices.Security.Cryptography
{
    public class KeyPair
    {
        public string PublicKey { get; set; }
        public string PrivateKey { get; set; }
    }

    public static class CryptoServiceProvider
    {
        public static KeyPair GenerateKeyPair()
        {
            using (var rsa = new RSACryptoServiceProvider(2048))
            {
                return new KeyPair { PublicKey = rsa.ToXmlString(false), PrivateKey = rsa.ToXmlString(true) };
            }
        }
    }
}
