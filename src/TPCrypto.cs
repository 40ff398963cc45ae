using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BelteRio.API
{
    /// <summary>
    /// Encryption used by the e-invoice portal: AES-256 in ECB mode with PKCS7 padding for the AppKey, the Sek and the payloads,
    /// and RSA with PKCS#1 v1.5 padding under the portal's public key for the Authentication payload.
    /// </summary>
    public static class TPCrypto
    {
        /// <summary>
        /// Public key files of the portal, in the XML form read by RSA.FromXmlString, kept in the working directory beside E_InvoiceApiSetting.json
        /// </summary>
        public const string SandboxPubKeyFile = "E_InvoicePublicKey_Sandbox.xml";
        public const string ProductionPubKeyFile = "E_InvoicePublicKey_Production.xml";

        /// <summary>
        /// Random 32 byte key for AES-256
        /// </summary>
        public static byte[] GenAesKey()
        {
            byte[] key = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(key);
            return key;
        }

        /// <summary>
        /// Encrypts base64 plain bytes with a base64 key, returns base64 cipher text
        /// </summary>
        public static string AesEncryptBase64(string Base64PlainText, string Base64Key)
        {
            return Convert.ToBase64String(AesTransform(Convert.FromBase64String(Base64PlainText), Base64Key, true));
        }

        /// <summary>
        /// Decrypts base64 cipher text with a base64 key, returns the base64 of the plain bytes (used to decrypt the Sek with the AppKey)
        /// </summary>
        public static string AesDecryptBase64(string Base64CipherText, string Base64Key)
        {
            return Convert.ToBase64String(AesTransform(Convert.FromBase64String(Base64CipherText), Base64Key, false));
        }

        /// <summary>
        /// Decrypts the base64 Data of a response with the Sek, returns its UTF-8 text
        /// </summary>
        public static string AesDecryptData(string Base64CipherText, string Base64Key)
        {
            return Encoding.UTF8.GetString(AesTransform(Convert.FromBase64String(Base64CipherText), Base64Key, false));
        }

        private static byte[] AesTransform(byte[] Data, string Base64Key, bool Encrypt)
        {
            using (Aes aes = Aes.Create())
            {
                aes.KeySize = 256;
                aes.Key = Convert.FromBase64String(Base64Key);
                aes.Mode = CipherMode.ECB;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform transform = Encrypt ? aes.CreateEncryptor() : aes.CreateDecryptor())
                    return transform.TransformFinalBlock(Data, 0, Data.Length);
            }
        }

        /// <summary>
        /// Encrypts with the portal's public key of Sandbox or Production, returns base64 cipher text
        /// </summary>
        public static string EncryptUsingPubKey(byte[] Data, bool IsProduction)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(IsProduction ? ProductionPubKeyFile : SandboxPubKeyFile));
                return Convert.ToBase64String(rsa.Encrypt(Data, false));
            }
        }
    }
}
