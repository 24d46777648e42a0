// Stand-in for CVEncryptionHelper, the maker's encryption library, which can't be had here.
// It has only the members the assembly calls, with forms of its own: '3' and '5' are
// base64 of a random IV and AES-CBC under the stand-in's V3 or V5 key; '6' and '7' are
// base64 of SHA-256 or SHA-512 of the salt followed by the password.
using System;
using System.Security.Cryptography;
using System.Text;

namespace CVEncryptionHelper
{
    public class EncryptionHelper
    {
        private const int ErrorInvalidPassword = 1;
        private static readonly byte[] V3Key = CreateKey("V3");
        private static readonly byte[] V5Key = CreateKey("V5");

        public bool EncryptV3(string plainText, ref string encryptedText)
        {
            encryptedText = Encrypt('3', V3Key, plainText);
            return true;
        }

        public bool Decrypt(string encryptedText, ref string plainText)
        {
            return Decrypt('3', V3Key, encryptedText, ref plainText);
        }

        public int ConvertV3ToV5Password(string v3, ref string v5)
        {
            return Reencrypt('3', V3Key, v3, '5', V5Key, ref v5);
        }

        public int ConvertV5ToV3Password(string v5, ref string v3)
        {
            return Reencrypt('5', V5Key, v5, '3', V3Key, ref v3);
        }

        public bool comparePasswordHash(string password, string salt, string storedHash, ref int isValid, bool isV7)
        {
            HashAlgorithm algorithm = isV7 ? (HashAlgorithm)SHA512.Create() : SHA256.Create();
            string hash = (isV7 ? "7" : "6") + Convert.ToBase64String(algorithm.ComputeHash(Encoding.UTF8.GetBytes(salt + password)));
            if (storedHash == null || storedHash.Length != hash.Length || storedHash[0] != hash[0])
            {
                return false;
            }
            isValid = (storedHash == hash) ? 1 : 0;
            return true;
        }

        private static byte[] CreateKey(string name)
        {
            return SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("Security stand-in key " + name));
        }

        private static int Reencrypt(char fromForm, byte[] fromKey, string encryptedText, char toForm, byte[] toKey, ref string reencryptedText)
        {
            string plainText = null;
            if (!Decrypt(fromForm, fromKey, encryptedText, ref plainText))
            {
                return ErrorInvalidPassword;
            }
            reencryptedText = Encrypt(toForm, toKey, plainText);
            return 0;
        }

        private static string Encrypt(char form, byte[] key, string plainText)
        {
            using (Aes aes = Aes.Create())
            {
                aes.Key = key;
                byte[] data = Encoding.UTF8.GetBytes(plainText);
                byte[] cipher = aes.CreateEncryptor().TransformFinalBlock(data, 0, data.Length);
                byte[] result = new byte[aes.IV.Length + cipher.Length];
                aes.IV.CopyTo(result, 0);
                cipher.CopyTo(result, aes.IV.Length);
                return form + Convert.ToBase64String(result);
            }
        }

        private static bool Decrypt(char form, byte[] key, string encryptedText, ref string plainText)
        {
            try
            {
                if (string.IsNullOrEmpty(encryptedText) || encryptedText[0] != form)
                {
                    return false;
                }
                byte[] data = Convert.FromBase64String(encryptedText.Substring(1));
                using (Aes aes = Aes.Create())
                {
                    aes.Key = key;
                    byte[] iv = new byte[aes.BlockSize / 8];
                    Array.Copy(data, iv, iv.Length);
                    aes.IV = iv;
                    plainText = Encoding.UTF8.GetString(aes.CreateDecryptor().TransformFinalBlock(data, iv.Length, data.Length - iv.Length));
                    return true;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
