using System.Security.Cryptography;

namespace VeltaBex.BLL
{
    public static class CryptDecrypt
    {
        /// <summary>
        /// Decrypts AES-CBC data with PKCS7 padding and returns the plain bytes.
        /// </summary>
        public static byte[] DecryptFromBytes(byte[] data, byte[] key, byte[] iv)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                using (ICryptoTransform decryptor = aes.CreateDecryptor(key, iv))
                {
                    return decryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
        }
    }
}
