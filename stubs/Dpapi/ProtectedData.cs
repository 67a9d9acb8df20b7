// STAND-IN for Windows DPAPI (System.Security.Cryptography.ProtectedData), compiled only into
// Linux builds, where the package throws PlatformNotSupportedException. It really encrypts:
// AES-GCM under a random per-user key kept in the user's local data folder, with the caller's
// entropy bound into the key. Windows builds use the package itself.
using System;
using System.IO;

namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser
}

internal static class ProtectedData
{
    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ".dpapi-stand-in", "user.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        return Seal(KeyFor(optionalEntropy, create: true), userData);
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < 28) throw new CryptographicException("protected data is too short");
        var nonce = encryptedData.AsSpan(0, 12);
        var tag = encryptedData.AsSpan(12, 16);
        var plain = new byte[encryptedData.Length - 28];
        using var gcm = new AesGcm(KeyFor(optionalEntropy, create: false), 16);
        gcm.Decrypt(nonce, encryptedData.AsSpan(28), tag, plain);
        return plain;
    }

    private static byte[] Seal(byte[] key, byte[] plain)
    {
        var result = new byte[28 + plain.Length];
        RandomNumberGenerator.Fill(result.AsSpan(0, 12));
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(result.AsSpan(0, 12), plain, result.AsSpan(28), result.AsSpan(12, 16));
        return result;
    }

    // Ключ данных = HMAC(ключ пользователя, энтропия): другая энтропия не расшифрует данные.
    private static byte[] KeyFor(byte[]? entropy, bool create)
    {
        var path = KeyPath;
        if (!File.Exists(path))
        {
            if (!create) throw new CryptographicException("no user key for protected data");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, RandomNumberGenerator.GetBytes(32));
            if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        return HMACSHA256.HashData(File.ReadAllBytes(path), entropy ?? Array.Empty<byte>());
    }
}
