/*
 * Encrypts a string under a password into one base64 text, and reverses it. Each Encrypt call
 * draws a fresh salt and nonce and stores them in the blob. Decrypt reads them back to derive the
 * same key again, so only the password has to be kept.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace Galtevex.Services.Community
{
    /// <summary>
    /// Encrypted-backup envelope for the settings vault.
    /// Password → PBKDF2-HMAC-SHA256 (100k iterations, 16-byte salt) →
    /// AES-256-GCM with a random 12-byte nonce. Output is base64 of
    /// salt(16) ‖ nonce(12) ‖ tag(16) ‖ ciphertext.
    /// </summary>
    public static class VaultCrypto
    {
        /// <summary>
        /// The blob offsets follow from these lengths, so changing any of them makes blobs written
        /// with other values unreadable.
        /// </summary>
        const int SaltLen = 16, NonceLen = 12, TagLen = 16, Iterations = 100_000;

        public static string Encrypt(string plaintext, string password)
        {
            var salt = RandomNumberGenerator.GetBytes(SaltLen);
            var nonce = RandomNumberGenerator.GetBytes(NonceLen);
            var key = Derive(password, salt);
            var pt = Encoding.UTF8.GetBytes(plaintext);
            var ct = new byte[pt.Length];
            var tag = new byte[TagLen];
            using (var gcm = new AesGcm(key, TagLen))
                gcm.Encrypt(nonce, pt, ct, tag);

            // For example, 10 UTF-8 bytes of plaintext give 16 + 12 + 16 + 10 = 54 bytes before
            // base64, because GCM ciphertext is as long as the plaintext.
            var blob = new byte[SaltLen + NonceLen + TagLen + ct.Length];
            Buffer.BlockCopy(salt, 0, blob, 0, SaltLen);
            Buffer.BlockCopy(nonce, 0, blob, SaltLen, NonceLen);
            Buffer.BlockCopy(tag, 0, blob, SaltLen + NonceLen, TagLen);
            Buffer.BlockCopy(ct, 0, blob, SaltLen + NonceLen + TagLen, ct.Length);
            return Convert.ToBase64String(blob);
        }

        /// <summary>Returns the plaintext. Throws (AuthenticationTagMismatch /
        /// CryptographicException) on a wrong password or corrupted blob.</summary>
        public static string Decrypt(string base64, string password)
        {
            var blob = Convert.FromBase64String(base64);
            // A 44-byte blob is accepted and yields an empty string; anything shorter cannot hold
            // the header.
            if (blob.Length < SaltLen + NonceLen + TagLen)
                throw new FormatException("backup blob too short");
            var salt = blob[..SaltLen];
            var nonce = blob[SaltLen..(SaltLen + NonceLen)];
            var tag = blob[(SaltLen + NonceLen)..(SaltLen + NonceLen + TagLen)];
            var ct = blob[(SaltLen + NonceLen + TagLen)..];
            var key = Derive(password, salt);
            var pt = new byte[ct.Length];
            // The tag is checked during decryption, so a wrong password ends in an exception
            // rather than in returned garbage text.
            using (var gcm = new AesGcm(key, TagLen))
                gcm.Decrypt(nonce, ct, tag, pt);
            return Encoding.UTF8.GetString(pt);
        }

        /// <summary>
        /// The 32-byte output is the AES-256 key size.
        /// </summary>
        static byte[] Derive(string password, byte[] salt)
            => Rfc2898DeriveBytes.Pbkdf2(
                Encoding.UTF8.GetBytes(password), salt, Iterations,
                HashAlgorithmName.SHA256, 32);
    }
}
