using System;
using System.Security.Cryptography;
using System.Text;

namespace StEditor;

/// <summary>
/// Защита ключа LLM средствами ОС. Пользователь, способный выполнить любой код на
/// машине, может прочитать любой ключ, который одновременно сам может использовать.
/// Здесь ключ шифруется DPAPI под пользователя с энтропией и
/// хранится в формате <c>dpapi$2$&lt;base64&gt;</c>; старый формат <c>enc$1$…</c> расшифровывается
/// прежним способом только при чтении и при первом же сохранении перешифровывается в DPAPI.
/// </summary>
public static class KeyVault
{
    /// <summary>
    /// The prefixes are compared ordinally at the start of the stored value and decide which
    /// decoding path is taken.
    /// </summary>
    private const string Prefix = "dpapi$2$";
    private const string LegacyPrefix = "enc$1$";

    // Энтропия привязывает данные к этому приложению: другие программы того же пользователя
    // не смогут расшифровать ключ простым вызовом ProtectedData.Unprotect.
    private static readonly byte[] Entropy =
        Encoding.UTF8.GetBytes("ENTROPY_PLACEHOLDER");

    // Фиксированная соль и зашитая константа старого формата: хватало только для маскировки,
    // а не для защиты. Оставлены лишь для чтения устаревшего сохранения.
    private static readonly byte[] LegacyPepper =
        Encoding.UTF8.GetBytes("LEGACY_PEPPER_PLACEHOLDER");

    public static string Protect(string plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            return "";
        }

        var bytes = Encoding.UTF8.GetBytes(plain);
        var protectedBytes = ProtectedData.Protect(bytes, Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(protectedBytes);
    }

    public static string Unprotect(string stored)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return "";
        }

        // The legacy prefix is checked first. A value with neither prefix is returned unchanged
        // and treated as a plain-text key.
        if (stored.StartsWith(LegacyPrefix, StringComparison.Ordinal))
        {
            return UnprotectLegacy(stored);
        }

        if (!stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return stored;
        }

        try
        {
            // A base64 error and a DPAPI failure both land in the catch block below and yield an
            // empty key.
            var bytes = ProtectedData.Unprotect(
                Convert.FromBase64String(stored[Prefix.Length..]), Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception)
        {
            // Ключ сохранён под другим пользователем или файл повреждён — работаем без ключа.
            return "";
        }
    }

    /// <summary>
    /// Миграция: старое защищённое значение расшифровывается прежним способом и сохраняется заново
    /// уже в DPAPI. Возвращает то же значение, если миграция не нужна.
    /// </summary>
    public static string Reprotect(string stored)
    {
        // Values already in the DPAPI format are returned unchanged, so calling this repeatedly is
        // harmless. An unreadable legacy value becomes an empty string.
        if (string.IsNullOrEmpty(stored) || stored.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return stored;
        }

        return Protect(Unprotect(stored));
    }

    public static string Mask(string plain)
    {
        if (string.IsNullOrEmpty(plain))
        {
            return "";
        }

        // Маскируется середина; в открытом виде видны только начало и конец, чтобы
        // пользователь мог убедиться, какой ключ подставлен.
        if (plain.Length <= 12)
        {
            return new string('*', plain.Length);
        }

        return plain[..5] + new string('*', 10) + plain.Substring(plain.Length - 5, 5);
    }

    // ---- Старый формат enc$1$ (только чтение и миграция) ----

    private static string UnprotectLegacy(string stored)
    {
        var parts = stored.Split('$');

        // Ожидаем: enc$1$<saltBase64>$<dataBase64>
        if (parts.Length != 4)
        {
            return "";
        }

        try
        {
            var salt = Convert.FromBase64String(parts[2]);
            var data = Convert.FromBase64String(parts[3]);
            return Encoding.UTF8.GetString(LegacyXor(data, salt));
        }
        catch (Exception)
        {
            return "";
        }
    }

    /// <summary>Счётчиковый режим над SHA-256, которым зашифрованы ключи старого формата.</summary>
    private static byte[] LegacyXor(byte[] data, byte[] salt)
    {
        var output = new byte[data.Length];
        var offset = 0;
        uint counter = 0;

        // Each 32-byte SHA-256 block covers salt, pepper and a 4-byte big-endian counter. For
        // example, 70 bytes of data use counters 0, 1 and 2, taking 32, 32 and 6 bytes.
        while (offset < data.Length)
        {
            var block = new byte[salt.Length + LegacyPepper.Length + 4];
            Buffer.BlockCopy(salt, 0, block, 0, salt.Length);
            Buffer.BlockCopy(LegacyPepper, 0, block, salt.Length, LegacyPepper.Length);
            block[block.Length - 4] = (byte)(counter >> 24);
            block[block.Length - 3] = (byte)(counter >> 16);
            block[block.Length - 2] = (byte)(counter >> 8);
            block[block.Length - 1] = (byte)counter;
            counter++;

            var keystream = SHA256.HashData(block);
            var take = Math.Min(keystream.Length, data.Length - offset);
            for (var i = 0; i < take; i++)
            {
                output[offset + i] = (byte)(data[offset + i] ^ keystream[i]);
            }

            offset += take;
        }

        return output;
    }
}
