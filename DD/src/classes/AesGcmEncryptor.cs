/*
 * Encrypts and decrypts strings with AES-256-GCM under a key derived from a password and salt by
 * PBKDF2-HMAC-SHA256 with 100000 rounds. EncryptData emits URL-safe unpadded base64 of a random
 * 12-byte IV, the 16-byte tag and the ciphertext, in that order. DencryptData restores the base64,
 * splits those parts at the same offsets and authenticates while decrypting, so both sides need
 * the same password and salt. test prints a round trip to the console.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using System.Linq;

namespace DD.classes
{
    public class AesGcmEncryptor
    {
        private const int kKeyLength = 32;           // 256 bit
        private const int kIVLength = 12;            // recommended for AES-GCM
        private const int kTagLength = 16;           // 128 bit
        /// <summary>
        /// Both directions use this round count, so changing it makes strings produced earlier
        /// impossible to decrypt.
        /// </summary>
        private const int kPBKDFRounds = 100000;

        public static byte[] GetPBKDF2Key(string password, byte[] salt, int iterations, int outputKeyLength)
        {
            using var keyDerivationFunction = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256);
            return keyDerivationFunction.GetBytes(outputKeyLength);
        }

        /// <summary>
        /// Each call draws a fresh IV, so encrypting the same data twice gives different strings.
        /// </summary>
        public static string EncryptData(string data, string password, string salt)
        {
            // Derive key from password using PBKDF2 (HMAC-SHA256) 
            byte[] key = GetPBKDF2Key(password, Encoding.UTF8.GetBytes(salt), kPBKDFRounds, kKeyLength);

            // Generate random initialization vector
            var iv = new byte[kIVLength];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(iv);
            }

            var plainText = Encoding.UTF8.GetBytes(data);

            // Encrypt the plain text.
            var cipherText = new byte[plainText.Length];
            var tag = new byte[kTagLength];
            // GCM produces ciphertext of the same length as the plaintext, so the output grows by
            // a fixed 28 bytes before base64 encoding.
            using (var aesGcm = new AesGcm(key, kTagLength))
            {
                aesGcm.Encrypt(iv, plainText, cipherText, tag);
            }

            // Assemble the result
            var result = new byte[iv.Length + cipherText.Length + tag.Length];
            Buffer.BlockCopy(iv, 0, result, 0, iv.Length);
            // The tag is stored before the ciphertext, and DencryptData reads the parts back in
            // this same order.
            Buffer.BlockCopy(tag, 0, result, iv.Length, tag.Length);
            Buffer.BlockCopy(cipherText, 0, result, iv.Length + tag.Length, cipherText.Length);
            // URL-safe form: '+' becomes '-', '/' becomes '_', and trailing '=' padding is
            // dropped.
            return Convert.ToBase64String(result).Replace("+", "-").Replace("/", "_").TrimEnd('=');
        }

        public static string DencryptData(string data, string password, string salt)
        {
            string base64 = data.Replace("-", "+");
            base64 = base64.Replace("_", "/");
            // Restores the dropped padding, e.g. 38 characters gain two '=' to reach 40; invalid
            // characters make FromBase64String throw FormatException.
            while (base64.Length % 4 != 0)
            {
                base64 += "=";
            }
            // Copy result in its components
            var result = Convert.FromBase64String(base64);
            // 28 = 12 IV bytes + 16 tag bytes; shorter input returns an empty string, and exactly
            // 28 bytes means an empty plaintext.
            if (result.Length < 28)
            {
                return String.Empty;
            }
            var iv = new byte[kIVLength];
            var tag = new byte[kTagLength];
            var cipherText = new byte[result.Length - iv.Length - tag.Length];
            Buffer.BlockCopy(result, 0, iv, 0, iv.Length);
            Buffer.BlockCopy(result, iv.Length, tag, 0, tag.Length);
            Buffer.BlockCopy(result, iv.Length + tag.Length, cipherText, 0, cipherText.Length);

            // Derive key from password using PBKDF2 (HMAC-SHA256) 
            byte[] key = GetPBKDF2Key(password, Encoding.UTF8.GetBytes(salt), kPBKDFRounds, kKeyLength);

            // Decrypt
            var plainText = new byte[cipherText.Length];
            using (var aesGcm = new AesGcm(key, tag.Length))
            {
                // A wrong password or salt, or any altered byte, fails tag verification and throws
                // a CryptographicException instead of returning a value.
                aesGcm.Decrypt(iv, cipherText, tag, plainText);
            }

            return Encoding.UTF8.GetString(plainText);
        }

        public static void test(string data, string password, string salt)
        {
            Console.WriteLine("source - {0}", data);
            var encrypted = AesGcmEncryptor.EncryptData(data, password, salt);
            Console.WriteLine("encrypted - {0}", encrypted);
            var dencrypted = AesGcmEncryptor.DencryptData(encrypted, password, salt);
            Console.WriteLine("dencrypted - {0}", dencrypted);
        }
    }
}
