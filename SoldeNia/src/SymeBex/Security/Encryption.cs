using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace SymeBex.Security
{
    /// <summary>
    /// Keeps a text file encrypted at rest with AES-GCM. The key is derived (PBKDF2, SHA-256) from
    /// this machine's and user's names with a random salt kept in the file, so the file opens only
    /// where it was written and any change to it is detected. Layout: salt (16) | nonce (12) |
    /// tag (16) | cipher text.
    /// </summary>
    public static class Encryption
    {
        private const int SaltSize = 16;
        private const int KeySize = 32;
        private const int Iterations = 100_000;

        public static void SaveEncryptedText(string path, string text)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltSize);
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var plain = Encoding.UTF8.GetBytes(text);
            var cipher = new byte[plain.Length];
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];

            using (var aes = new AesGcm(DeriveKey(salt), tag.Length))
            {
                aes.Encrypt(nonce, plain, cipher, tag);
            }

            var directory = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(directory);
            using var file = File.Create(path);
            file.Write(salt);
            file.Write(nonce);
            file.Write(tag);
            file.Write(cipher);
        }

        /// <summary>
        /// Throws when the file is missing, was written elsewhere or has been altered.
        /// </summary>
        public static string LoadEncryptedText(string path)
        {
            var data = File.ReadAllBytes(path);
            var nonceSize = AesGcm.NonceByteSizes.MaxSize;
            var tagSize = AesGcm.TagByteSizes.MaxSize;
            if (data.Length < SaltSize + nonceSize + tagSize)
                throw new CryptographicException("The file is not an encrypted text file.");

            var salt = data.AsSpan(0, SaltSize);
            var nonce = data.AsSpan(SaltSize, nonceSize);
            var tag = data.AsSpan(SaltSize + nonceSize, tagSize);
            var cipher = data.AsSpan(SaltSize + nonceSize + tagSize);
            var plain = new byte[cipher.Length];

            using (var aes = new AesGcm(DeriveKey(salt.ToArray()), tagSize))
            {
                aes.Decrypt(nonce, cipher, tag, plain);
            }

            return Encoding.UTF8.GetString(plain);
        }

        private static byte[] DeriveKey(byte[] salt)
        {
            var secret = Encoding.UTF8.GetBytes($"{Environment.MachineName}\\{Environment.UserName}");
            return Rfc2898DeriveBytes.Pbkdf2(secret, salt, Iterations, HashAlgorithmName.SHA256, KeySize);
        }
    }
}
