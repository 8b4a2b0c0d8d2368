/*
 * Decrypts Base64 AES-CBC text with PKCS7 padding, using the UTF-8 bytes of the key and IV strings
 * exactly as given.
 */
using System.Security.Cryptography;
using System.Text;

namespace selrivia.CloudCpmputerN.Common
{
    /// <summary>
    /// AES（CBC / PKCS7）解密，用于证书接口返回的加密数据
    /// </summary>
    public static class AesCryptoHelper
    {
        /// <summary>
        /// 解密 Base64 密文；密钥和向量按 UTF-8 取字节。失败时返回空字符串
        /// </summary>
        public static string Decrypt(string cipherText, string key, string? iv)
        {
            try
            {
                using var aes = Aes.Create();
                // The key must be 16, 24 or 32 UTF-8 bytes and the IV 16 bytes; any other length
                // throws, and the method returns the empty string.
                aes.Key = Encoding.UTF8.GetBytes(key);
                aes.IV = Encoding.UTF8.GetBytes(iv ?? string.Empty);
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using var decryptor = aes.CreateDecryptor();
                var cipherBytes = Convert.FromBase64String(cipherText);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipherBytes, 0, cipherBytes.Length));
            }
            catch
            {
                // Bad Base64, a wrong key and broken padding all end here, so an empty result
                // means either failure or empty plaintext.
                return string.Empty;
            }
        }
    }
}
