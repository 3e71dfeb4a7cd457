/*
 * Provides AES-GCM encryption and decryption through BouncyCastle with a 128-bit tag, plus helpers
 * that build the key and the 96-bit nonces. The shared key is derived from a service UUID and a
 * fixed phrase. Nonces are either drawn at random or advanced as a counter. Encrypted output
 * carries the tag after the ciphertext, and decryption sizes its buffer to leave the tag out.
 */
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using System;
using System.Security.Cryptography;
using System.Text;
using static Milelix.Auth.BelteVex.Common.ClassExtensions;

namespace Milelix.Auth.BelteVex.BluetoothLE
{
    public static class AesGcm
    {
        public static readonly int NonceBitSize = 96;
        private const int MacBitSize = 128;

        private static readonly MD5CryptoServiceProvider md5 = new MD5CryptoServiceProvider();
        private static readonly SHA256CryptoServiceProvider sha256 = new SHA256CryptoServiceProvider();
        /// <summary>
        /// The key is SHA-256 over ASCII text made of two parts: the UUID as 32 uppercase digits
        /// with no dashes, then the uppercased joined MD5 digest of the fixed phrase. The result is
        /// always 32 bytes, which selects AES-256.
        /// </summary>
        public static byte[] GenerateCommonEncryptKey(Guid distributedServiceUuid)
        {
            var commonKey = "DZ Background Authentication";
            var md5Hash = Join(md5.ComputeHash(Encoding.ASCII.GetBytes(commonKey)), "").ToUpper();
            var concat = distributedServiceUuid.ToString("N").ToUpper() + md5Hash;
            return sha256.ComputeHash(Encoding.ASCII.GetBytes(concat));
        }

        public static byte[] GenerateRandomNonce()
        {
            var nonce = new byte[NonceBitSize / 8];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(nonce);
            }
            return nonce;
        }

        /// <summary>
        /// Treats the nonce as a big-endian counter: trailing 0xFF bytes roll to zero and carry
        /// left, so 00 FF becomes 01 00. An all-0xFF nonce wraps to all zeros.
        /// </summary>
        public static void IncrementNonce(byte[] nonce)
        {
            for (int i = nonce.Length - 1; i >= 0; i--)
            {
                if (nonce[i] < byte.MaxValue)
                {
                    nonce[i]++;
                    break;
                }
                nonce[i] = byte.MinValue;
            }
        }

        public static byte[] EncryptAesGcm(byte[] originalData, byte[] key, byte[] nonce)
        {
            GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
            AeadParameters aeadParameters = new AeadParameters(
                new KeyParameter(key), MacBitSize, nonce);

            // Init AEAD cipher instance for encryption
            cipher.Init(true, aeadParameters);

            // GetOutputSize counts the 16-byte tag, which DoFinal writes after the ciphertext
            // bytes at offset len.
            byte[] encryptedData = new byte[cipher.GetOutputSize(originalData.Length)];
            var len = cipher.ProcessBytes(originalData, 0, originalData.Length, encryptedData, 0);
            cipher.DoFinal(encryptedData, len);
            return encryptedData;
        }

        public static byte[] DecryptAesGcm(byte[] encryptedData, byte[] key, byte[] nonce)
        {
            GcmBlockCipher cipher = new GcmBlockCipher(new AesEngine());
            AeadParameters aeadParameters = new AeadParameters(
                new KeyParameter(key), MacBitSize, nonce);

            // Init AEAD cipher instance for decryption
            cipher.Init(false, aeadParameters);

            // Create an empty array for return values
            byte[] decryptedData = new byte[encryptedData.Length - MacBitSize / 8];
            // DoFinal verifies the tag and throws if it does not match, so no unauthenticated
            // plaintext is returned.
            var len = cipher.ProcessBytes(encryptedData, 0, encryptedData.Length, decryptedData, 0);
            cipher.DoFinal(decryptedData, len);
            return decryptedData;
        }
    }
}
