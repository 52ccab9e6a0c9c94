/*
 * Encrypts and decrypts strings with AES-256 in CBC mode under a base64 key. Each result is base64
 * of a JSON object holding the IV, the ciphertext and an HMAC-SHA256 tag. Encrypt draws a fresh IV
 * on every call, so the same text encrypts to different outputs each time. Decrypt checks the tag
 * before decrypting and rejects any mismatch. GenerateNewKey produces keys in the base64 form that
 * both methods expect.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace lorviNia.Security
{
    public static class CriptographyHelper
    {
        private static readonly Encoding _encoding = Encoding.UTF8;

        public static string Encrypt(string plainText, string key)
        {
            try
            {
                using Aes aesInstance = Aes.Create();
                aesInstance.KeySize = 256;
                aesInstance.BlockSize = 128;
                aesInstance.Padding = PaddingMode.PKCS7;
                aesInstance.Mode = CipherMode.CBC;
                // The key must be base64 of a valid AES key. A 16- or 24-byte key changes KeySize
                // to 128 or 192, and any other length throws and is rewrapped below.
                aesInstance.Key = Convert.FromBase64String(key);
                aesInstance.GenerateIV();

                using ICryptoTransform encryptor = aesInstance.CreateEncryptor(aesInstance.Key, aesInstance.IV);

                byte[] plainTextBytes = _encoding.GetBytes(plainText);
                string cipherText = Convert.ToBase64String(encryptor.TransformFinalBlock(plainTextBytes, 0, plainTextBytes.Length));
                // The tag covers the base64 IV text joined to the base64 ciphertext. It is keyed
                // with the UTF-8 bytes of the base64 key string and written as lowercase hex with
                // the dashes removed.
                string mac = BitConverter.ToString(HmacSHA256(Convert.ToBase64String(aesInstance.IV) + cipherText, key)).Replace("-", "").ToLower();

                Dictionary<string, object> cipherDic = new Dictionary<string, object>
                {
                    { "iv", Convert.ToBase64String(aesInstance.IV) },
                    { "value", cipherText },
                    { "mac", mac }
                };

                return Convert.ToBase64String(_encoding.GetBytes(JsonSerializer.Serialize(cipherDic)));
            }
            catch (Exception e)
            {
                // Only the inner message is kept; the original exception and its stack trace are
                // dropped.
                throw new Exception($"Error encrypting: {e.Message}");
            }
        }

        public static string Decrypt(string encryptedText, string key)
        {
            // Blank or whitespace-only input returns an empty string without the key ever being
            // decoded.
            if (string.IsNullOrWhiteSpace(encryptedText))
            {
                return string.Empty;
            }

            try
            {
                using Aes aesInstance = Aes.Create();
                aesInstance.KeySize = 256;
                aesInstance.BlockSize = 128;
                aesInstance.Padding = PaddingMode.PKCS7;
                aesInstance.Mode = CipherMode.CBC;
                aesInstance.Key = Convert.FromBase64String(key);

                byte[] bytesData = Convert.FromBase64String(encryptedText);
                string decodeString = _encoding.GetString(bytesData);

                Dictionary<string, string> cipherObject = JsonSerializer.Deserialize<Dictionary<string, string>>(decodeString)!;

                // The tag is recomputed over the same string concatenation Encrypt used.
                // FixedTimeEquals takes the same time wherever the bytes differ, and arrays of
                // unequal length compare false. A missing iv, value or mac entry throws and is
                // rewrapped.
                byte[] expectedMac = HmacSHA256(cipherObject["iv"] + cipherObject["value"], key);
                byte[] receivedMac = Convert.FromHexString(cipherObject["mac"]);
                if (!CryptographicOperations.FixedTimeEquals(expectedMac, receivedMac))
                {
                    throw new CryptographicException("The MAC is invalid.");
                }

                // The IV is set only after the tag check passes, so a payload that fails the check
                // never reaches the decryptor.
                aesInstance.IV = Convert.FromBase64String(cipherObject["iv"]);

                using ICryptoTransform decryptor = aesInstance.CreateDecryptor(aesInstance.Key, aesInstance.IV);
                byte[] cipherText = Convert.FromBase64String(cipherObject["value"]);

                return _encoding.GetString(decryptor.TransformFinalBlock(cipherText, 0, cipherText.Length));
            }
            catch (Exception e)
            {
                throw new Exception($"Error decrypting: {e.Message}");
            }
        }

        public static string GenerateNewKey()
        {
            using Aes aesInstance = Aes.Create();
            aesInstance.KeySize = 256;
            aesInstance.BlockSize = 128;
            aesInstance.Padding = PaddingMode.PKCS7;
            aesInstance.Mode = CipherMode.CBC;

            aesInstance.GenerateKey();

            return Convert.ToBase64String(aesInstance.Key);
        }

        /// <summary>
        /// Keys the HMAC with the UTF-8 bytes of the key string itself, not its base64-decoded
        /// bytes, so both methods must pass the identical string.
        /// </summary>
        private static byte[] HmacSHA256(string data, string key)
        {
            using HMACSHA256 hmacsha256 = new HMACSHA256(_encoding.GetBytes(key));
            return hmacsha256.ComputeHash(_encoding.GetBytes(data));
        }
    }
}
