/*
 * Encrypts and decrypts UTF-16 text with TripleDES and carries the ciphertext as Base64. The key
 * is the SHA-1 of the key string and the IV the SHA-1 of an empty string, each cut to size. Every
 * call builds a new encryptor or decryptor over a MemoryStream, so one instance serves both
 * directions. Text decrypts only with the same key string it was encrypted with.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace FenvoTro
{
    // TripleDES with a key and IV derived from a key string; text in and out is Base64
    public sealed class Simple3Des
    {
        private TripleDESCryptoServiceProvider TripleDes = new TripleDESCryptoServiceProvider();

        public Simple3Des(string key)
        {
            TripleDes.Key = TruncateHash(key, TripleDes.KeySize / 8);
            TripleDes.IV = TruncateHash("", TripleDes.BlockSize / 8);
        }

        private byte[] TruncateHash(string key, int length)
        {
            byte[] hash = new SHA1CryptoServiceProvider().ComputeHash(Encoding.Unicode.GetBytes(key));
            // SHA-1 gives 20 bytes. For the default 24-byte TripleDES key, Resize pads four zero
            // bytes at the end. For the 8-byte IV it keeps the first eight.
            Array.Resize(ref hash, length);
            return hash;
        }

        public string EncryptData(string plaintext)
        {
            byte[] plaintextBytes = Encoding.Unicode.GetBytes(plaintext);
            using (var ms = new MemoryStream())
            {
                using (var encStream = new CryptoStream(ms, TripleDes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    encStream.Write(plaintextBytes, 0, plaintextBytes.Length);
                    // Writes the padded last block into ms before ToArray reads it. Without this
                    // the final block would be missing.
                    encStream.FlushFinalBlock();
                    return Convert.ToBase64String(ms.ToArray());
                }
            }
        }

        public string DecryptData(string encryptedtext)
        {
            // Empty input returns empty at once. Any other text must be Base64 of whole 8-byte
            // blocks with valid padding, or FromBase64String or FlushFinalBlock throws.
            if (encryptedtext == "")
                return "";
            byte[] encryptedBytes = Convert.FromBase64String(encryptedtext);
            using (var ms = new MemoryStream())
            {
                using (var decStream = new CryptoStream(ms, TripleDes.CreateDecryptor(), CryptoStreamMode.Write))
                {
                    decStream.Write(encryptedBytes, 0, encryptedBytes.Length);
                    decStream.FlushFinalBlock();
                    return Encoding.Unicode.GetString(ms.ToArray());
                }
            }
        }
    }
}
