/*
 * Provides the symmetric primitives the license format uses: HKDF key derivation over HMAC-SHA256,
 * and AES-GCM sealing into one self-contained blob. Keys from Hkdf feed SealAesGcm, whose
 * nonce|tag|ciphertext layout UnsealAesGcm splits back apart.
 */
using System;
using System.Security.Cryptography;

namespace StEditor.Licensing;

public static class Seal
{
    public static byte[] Hkdf(byte[] ikm, string salt, string info, int length)
    {
        // String salt and info are encoded as UTF-8 before derivation.
        return Hkdf(ikm, System.Text.Encoding.UTF8.GetBytes(salt), System.Text.Encoding.UTF8.GetBytes(info), length);
    }

    public static byte[] Hkdf(byte[] ikm, byte[] salt, byte[] info, int length)
    {
        byte[] prk;
        // Extract step: an empty salt is replaced by 32 zero bytes, the hash length.
        using (var extract = new HMACSHA256(salt.Length == 0 ? new byte[32] : salt))
            prk = extract.ComputeHash(ikm);

        var okm = new byte[length];
        int written = 0;
        byte counter = 1;
        byte[] t = Array.Empty<byte>();

        // Expand step: each block is HMAC(prk, previous block | info | counter), starting from an
        // empty block and counter 1. A 32-byte request needs one block; 40 bytes need two.
        while (written < length)
        {
            using var expand = new HMACSHA256(prk);
            expand.TransformBlock(t, 0, t.Length, null, 0);
            expand.TransformBlock(info, 0, info.Length, null, 0);
            expand.TransformFinalBlock(new[] { counter }, 0, 1);
            t = (byte[])expand.Hash!;

            var take = Math.Min(t.Length, length - written);
            Array.Copy(t, 0, okm, written, take);
            written += take;
            counter++;
        }

        return okm;
    }

    // Returns 12-byte nonce + 16-byte tag + ciphertext
    public static byte[] SealAesGcm(byte[] key, byte[] plain, byte[]? associated = null)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];

        // The key must be 16, 24 or 32 bytes, and the tag size is fixed at 16 bytes.
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag, associated);

        // The output is plain.Length + 28 bytes; for example, a 23-byte payload seals to 51 bytes.
        var sealed_ = new byte[12 + 16 + plain.Length];
        nonce.CopyTo(sealed_, 0);
        tag.CopyTo(sealed_, 12);
        cipher.CopyTo(sealed_, 28);

        return sealed_;
    }

    public static byte[] UnsealAesGcm(byte[] key, byte[] blob, byte[]? associated = null)
    {
        if (blob.Length < 28) throw new CryptographicException("sealed blob too short");

        var nonce = blob.AsSpan(0, 12);
        var tag = blob.AsSpan(12, 16);
        var cipher = blob.AsSpan(28);
        var plain = new byte[cipher.Length];

        using var gcm = new AesGcm(key, 16);
        // Throws if the key, tag or associated data differ from what sealing used.
        gcm.Decrypt(nonce, cipher, tag, plain, associated);
        return plain;
    }
}
