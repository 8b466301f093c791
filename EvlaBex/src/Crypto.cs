using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Security;

namespace EvlaBex
{
    /// <summary>
    /// AES-256 in CBC mode with PKCS7 padding. Each ciphertext starts with the fresh random IV it
    /// was made with. Anything that is not such a ciphertext under the given key ends in a
    /// CryptoException.
    /// </summary>
    public class Crypto
    {
        private const String CIPHER = "AES/CBC/PKCS7Padding";
        private const int IV_SIZE = 16;

        /// <summary>
        /// Key of the offline caches (OATH seeds and passwords) on this machine.
        /// </summary>
        public static readonly byte[] OfflineEncryptionKey =
        {
            0x5F, 0x3A, 0x46, 0xE5, 0xCF, 0x12, 0xEC, 0xC4, 0x0C, 0x69, 0x7C, 0xDA, 0xE5, 0x5E, 0x24, 0x44,
            0x77, 0x14, 0xC8, 0x6C, 0xCD, 0x5F, 0xA0, 0x92, 0x88, 0x00, 0xFF, 0xA3, 0xE4, 0x70, 0xA0, 0xE7
        };

        /// <summary>
        /// Key of the server secret held in the settings.
        /// </summary>
        public static readonly byte[] OnlineEncryptionKey =
        {
            0xFF, 0x06, 0xF7, 0x8D, 0x06, 0x8B, 0x21, 0xE1, 0xC6, 0x58, 0x28, 0xC3, 0x23, 0xEA, 0x5B, 0xCC,
            0x0A, 0x85, 0x24, 0x38, 0x57, 0x4D, 0x77, 0x78, 0xE2, 0x70, 0x42, 0xAE, 0xCF, 0x4A, 0x67, 0x7A
        };

        private static readonly SecureRandom random = new SecureRandom();

        public byte[] EncryptBytesWithKey(byte[] data, byte[] key)
        {
            byte[] iv = new byte[IV_SIZE];
            random.NextBytes(iv);
            IBufferedCipher cipher = CipherUtilities.GetCipher(CIPHER);
            cipher.Init(true, new ParametersWithIV(new KeyParameter(key), iv));
            byte[] encrypted = cipher.DoFinal(data);
            byte[] result = new byte[IV_SIZE + encrypted.Length];
            Array.Copy(iv, result, IV_SIZE);
            Array.Copy(encrypted, 0, result, IV_SIZE, encrypted.Length);
            return result;
        }

        public byte[] DecryptBytesWithKey(byte[] data, byte[] key)
        {
            if (data == null || data.Length < 2 * IV_SIZE)
            {
                throw new CryptoException("Not an encrypted block");
            }
            IBufferedCipher cipher = CipherUtilities.GetCipher(CIPHER);
            cipher.Init(false, new ParametersWithIV(new KeyParameter(key), data, 0, IV_SIZE));
            return cipher.DoFinal(data, IV_SIZE, data.Length - IV_SIZE);
        }

        public String EncryptStringWithKey(String text, byte[] key)
        {
            return Convert.ToBase64String(EncryptBytesWithKey(Encoding.UTF8.GetBytes(text), key));
        }

        /// <summary>
        /// Empty text gives empty text; text that is not base64 ends in a CryptoException too.
        /// </summary>
        public String DecryptIdWithKey(String text, byte[] key)
        {
            if (String.IsNullOrEmpty(text))
            {
                return "";
            }
            byte[] data;
            try
            {
                data = Convert.FromBase64String(text);
            }
            catch (FormatException e)
            {
                throw new CryptoException("Not base64", e);
            }
            return Encoding.UTF8.GetString(DecryptBytesWithKey(data, key));
        }

        /// <summary>
        /// The key is the SHA-256 digest of the password bytes.
        /// </summary>
        public String EncryptStringWithPassword(String text, byte[] password)
        {
            return EncryptStringWithKey(text, DigestUtilities.CalculateDigest("SHA-256", password));
        }
    }
}
