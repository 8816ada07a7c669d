using System;
using System.Security.Cryptography;
using System.Text;

namespace ABSM_VerDataCon
{
    public static class VerDataCon
    {
        /// <summary>
        /// Decrypts one stored value: AES-CBC with PKCS7 padding, data, key and IV in Base64, the
        /// clear text in UTF-8.
        /// </summary>
        public static string GetUnCryptData(string data, string key, string keySec)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = Convert.FromBase64String(key);
                aes.IV = Convert.FromBase64String(keySec);

                byte[] cryptData = Convert.FromBase64String(data);
                using (ICryptoTransform decryptor = aes.CreateDecryptor())
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cryptData, 0, cryptData.Length));
                }
            }
        }
    }
}
