/*
 * Checks the signature that comes with the manifest: a raw RSA PKCS#1 v1.5 signature over the
 * SHA-256 of the manifest's exact bytes, against the one public key built into the launcher. The
 * matching private key is held by whoever publishes the manifest. Anything other than a good
 * signature, including a null, empty or malformed one, is simply reported as not valid.
 */
using System.Security.Cryptography;

namespace BrataRen.Update
{
    public static class ManifestSignature
    {
        /// <summary>
        /// Public half of the RSA 2048 key that signs the manifest, in RSA XML form.
        /// </summary>
        private const string PublicKeyXml =
            "<RSAKeyValue><Modulus>"
            + "ojob1FNQ5PCLhVrE9qgA4+w25poQDr7zCBUUZC8+l71xBRXwui09JUm2l+KDJ3456zrrofNzu/a9sSmNnxllLy"
            + "lXQTRoeEfN54/qqPfpgTflq6pGZPil/nhZF2YzJI2IB5e1V7Ku/3iZ2LHPk7h0Tij73HY3Daxta75L/TSmUwQm"
            + "pT3Bq+27lK8JejyONLmq9/LRb7rKw600mNvEuNAoB9EmYtXogRkMypFUabq8Ba2ox6M5trPlETOdBDAh0Jm5x8"
            + "ehUkrcuc0HJ4PYKnEUGA788hV0zd9Fb9VVP9bLHP3speQ55WsoOgOebrKNfe6oCWrPNYrKL9G6h40jCW9aYQ=="
            + "</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";

        /// <summary>
        /// A 2048-bit key always gives a 256-byte signature, so any other length is rejected
        /// without running RSA.
        /// </summary>
        private const int SignatureLength = 256;

        /// <summary>
        /// True only when signature is a valid signature of exactly these manifest bytes. Never
        /// throws.
        /// </summary>
        public static bool IsValid(byte[] manifest, byte[] signature)
        {
            if (manifest == null || signature == null || signature.Length != SignatureLength)
                return false;
            try
            {
                using (var rsa = new RSACryptoServiceProvider())
                {
                    rsa.FromXmlString(PublicKeyXml);
                    return rsa.VerifyData(manifest, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                }
            }
            catch (CryptographicException)
            {
                // assinatura malformada: invalida, nunca excecao
                return false;
            }
        }
    }
}
