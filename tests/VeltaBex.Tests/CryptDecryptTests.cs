/*
 * Checks that DecryptFromBytes reverses an encryption made with the same 16-byte key and IV.
 */
using System.Security.Cryptography;
using System.Text;
using VeltaBex.BLL;
using Xunit;

namespace VeltaBex.Tests
{
    public class CryptDecryptTests
    {
        [Fact]
        public void DecryptFromBytes_GivesBackWhatAesEncrypted()
        {
            byte[] key = Encoding.UTF8.GetBytes("KEY_PLACEHOLDER_");
            byte[] iv = Encoding.UTF8.GetBytes("IV_PLACEHOLDER__");
            byte[] plain = Encoding.UTF8.GetBytes("a track's bytes, longer than one AES block");
            byte[] encrypted;
            using (Aes aes = Aes.Create())
            {
                // Aes.Create defaults to CBC with PKCS7, matching DecryptFromBytes; the plain text
                // spans several blocks, so chaining and padding are both exercised.
                encrypted = aes.CreateEncryptor(key, iv).TransformFinalBlock(plain, 0, plain.Length);
            }

            Assert.Equal(plain, CryptDecrypt.DecryptFromBytes(encrypted, key, iv));
        }
    }
}
