/*
 * Encrypts strings with AES-128 using a key and IV derived from an embedded password and salt, and
 * returns the result as Base64. The key material is fixed, so the same input always gives the same
 * output and any instance can decrypt another's output.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using DatevContactExporter.Commons.Api;

namespace DatevContactExporter.Commons.Bean
{
    internal class EncryptionService : IEncryptionService
    {
        private readonly byte[] PASSWD = Encoding.Unicode.GetBytes("Obfuscate the P4ssw0rd in config file");
        private readonly byte[] SALT = Encoding.Unicode.GetBytes("0bfusc4te");

        private const int Rfc2898KeygenIterations = 100;
        private const int AesKeySizeInBits = 128;

        public string Encrypt(string input)
        {
            // UTF-16 uses two bytes per char: "ab" becomes 4 bytes, is PKCS7-padded to one 16-byte
            // block, and ends up as 24 Base64 characters. A null input throws here.
            var originalBytes = Encoding.Unicode.GetBytes(input);

            using (var aes = new AesManaged())
            {
                aes.Padding = PaddingMode.PKCS7;
                aes.KeySize = AesKeySizeInBits;
                // 128 bits gives 16 bytes, which also matches the 16-byte AES block size that the
                // IV must have.
                var keyBytes = aes.KeySize / 8;
                // The key is the first 16 bytes of the PBKDF2 stream and the IV the next 16, so
                // Decrypt must repeat exactly this sequence of calls.
                var rfcBytes = new Rfc2898DeriveBytes(PASSWD, SALT, Rfc2898KeygenIterations);
                aes.Key = rfcBytes.GetBytes(keyBytes);
                aes.IV = rfcBytes.GetBytes(keyBytes);
                using (var memoryStream = new MemoryStream())
                {
                    using (var encryptionStream = new CryptoStream(memoryStream, aes.CreateEncryptor(),
                        CryptoStreamMode.Write))
                    {
                        encryptionStream.Write(originalBytes, 0, originalBytes.Length);
                    }

                    // Read only after the CryptoStream has been disposed, because disposal writes
                    // the final padded block.
                    return Convert.ToBase64String(memoryStream.ToArray());
                }
            }
        }

        public string Decrypt(string input)
        {
            // Any failure, such as null or invalid Base64 input or bad padding from mismatched key
            // material, returns an empty string instead of throwing.
            try
            {
                var cipherBytes = Convert.FromBase64String(input);

                using (var aes = new AesManaged())
                {
                    aes.Padding = PaddingMode.PKCS7;
                    aes.KeySize = AesKeySizeInBits;
                    var keyBytes = aes.KeySize / 8;
                    var rfcBytes = new Rfc2898DeriveBytes(PASSWD, SALT, Rfc2898KeygenIterations);
                    aes.Key = rfcBytes.GetBytes(keyBytes);
                    aes.IV = rfcBytes.GetBytes(keyBytes);
                    using (var memoryStream = new MemoryStream())
                    {
                        using (var decryptionStream = new CryptoStream(memoryStream, aes.CreateDecryptor(),
                            CryptoStreamMode.Write))
                        {
                            decryptionStream.Write(cipherBytes, 0, cipherBytes.Length);
                        }

                        return Encoding.Unicode.GetString(memoryStream.ToArray());
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
    }
}
