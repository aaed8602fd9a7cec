using System.Security.Cryptography;

namespace NORRARO.Shared.Config
{
    /// <summary>
    /// Holds the public key that checks the signatures of data signed by the server.
    /// </summary>
    public static class AssymetricCrypto
    {
        // Only the public half of the key ships with the client; the signing key stays with the server.
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>k8OBlI24xGp1c5R2AcUlU9KrXMCDPPbqBN5rriJNgc/5rxQ/3jZUd4TdBsPBLKLYM9MxCEkncILAgxF2DDZoNynUwl9auk2iO0ECd1cFPLdgrJFKz2VGr6sD9NcaH+dVhwVdifr/yBsrz6YbQM306hTASc9HZkSzOF0l7tjlmP6qbIW6t/q9YHa3pwrdU8KU3pxAPVZ//6iHxooSJyrjREi9hLQi8KO0nA86L2aEnfB5EKC6kgTtOGwxHxuUArYr7vZT6k3MjIxEuO/NnpJlg4w4J9DOGDTJkSfNbNDtHV5X8TaJ7P/8KFsye/je5EaS8/Bbp3Q2PIf1/g4bQuNT7w==</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        private static RSACryptoServiceProvider publicKey;

        /// <summary>
        /// Loads the shipped public key.
        /// </summary>
        public static void InitPublic()
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.FromXmlString(PublicKeyXml);
            publicKey = rsa;
        }

        /// <summary>
        /// Checks an RSA signature (SHA-256, PKCS#1 v1.5) of the data against the shipped public key.
        /// </summary>
        public static bool Verify(byte[] data, byte[] signature)
        {
            if (publicKey == null)
                InitPublic();

            return publicKey.VerifyData(data, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }
    }
}
