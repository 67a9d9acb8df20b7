using System.IO;
using System.Text;

namespace StEditor;

/// <summary>
/// Text file with its detected encoding. New files default to UTF-8 without BOM.
/// On read: UTF-8 (strict) or matching BOM; non-UTF-8 text falls back to Windows-1251.
/// </summary>
internal sealed record DecodedText(string Text, Encoding Encoding);

/// <summary>
/// Чтение/запись текстовых файлов: автоопределение кодировки (UTF с BOM/без;
/// файлы не в UTF-8 — как Windows-1251/кириллица) и сохранение в исходной кодировке.
/// UTF-16/32: BOM (из Windows-1251 нельзя корректно собрать широкие символы).
/// </summary>
internal static class TextFileCodec
{
    /// <summary>
    /// With throwOnInvalidBytes, DetectEncoding can test whether bytes are valid UTF-8.
    /// </summary>
    private static readonly Encoding Utf8Strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
    private static readonly Encoding Utf8WithBom = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true);
    private static readonly Encoding Utf16LeWithBom = new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true);
    private static readonly Encoding Utf16BeWithBom = new UnicodeEncoding(bigEndian: true, byteOrderMark: true, throwOnInvalidBytes: true);
    private static readonly Encoding Utf32LeWithBom = new UTF32Encoding(bigEndian: false, byteOrderMark: true, throwOnInvalidCharacters: true);
    private static readonly Encoding Utf32BeWithBom = new UTF32Encoding(bigEndian: true, byteOrderMark: true, throwOnInvalidCharacters: true);
    // Строгая кодировка: при невозможности кодирования сохранение падает (EncoderFallbackException)
    private static readonly Encoding Windows1251;

    static TextFileCodec()
    {
        // Code page 1251 is available on .NET only after this provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Decoding never throws, since bad bytes become replacement characters. Encoding throws
        // instead of writing '?'.
        Windows1251 = Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ReplacementFallback);
    }

    public static DecodedText Read(string path)
    {
        return Read(File.ReadAllBytes(path));
    }

    /// <summary>Декодирование уже считанных байт (тот же алгоритм, что и у <see cref="Read(string)"/>).</summary>
    public static DecodedText Read(byte[] bytes)
    {
        var (encoding, preambleLength) = DetectEncoding(bytes);
        // The BOM bytes are skipped so they do not appear in the text.
        var text = encoding.GetString(bytes, preambleLength, bytes.Length - preambleLength);
        return new DecodedText(text, encoding);
    }

    /// <summary>Write text in the given encoding; falls back to UTF-8 when the text has unmappable characters.</summary>
    public static Encoding Write(string path, string text, Encoding encoding)
    {
        // A null encoding means UTF-8 without BOM.
        encoding ??= Utf8Strict;
        try
        {
            // Counting bytes raises EncoderFallbackException before the file is opened, so a
            // failed encode does not truncate it.
            encoding.GetByteCount(text);
            File.WriteAllText(path, text, encoding);
            return encoding;
        }
        catch (EncoderFallbackException)
        {
            // The caller gets the encoding actually used and should keep it for later saves.
            File.WriteAllText(path, text, Utf8Strict);
            return Utf8Strict;
        }
    }

    private static (Encoding Encoding, int PreambleLength) DetectEncoding(byte[] bytes)
    {
        // UTF-32 BOMs first: their prefixes collide with the UTF-16 LE/BE ones
        if (StartsWith(bytes, [0x00, 0x00, 0xFE, 0xFF]))
        {
            return (Utf32BeWithBom, 4);
        }

        if (StartsWith(bytes, [0xFF, 0xFE, 0x00, 0x00]))
        {
            return (Utf32LeWithBom, 4);
        }

        if (StartsWith(bytes, [0xEF, 0xBB, 0xBF]))
        {
            return (Utf8WithBom, 3);
        }

        if (StartsWith(bytes, [0xFE, 0xFF]))
        {
            return (Utf16BeWithBom, 2);
        }

        if (StartsWith(bytes, [0xFF, 0xFE]))
        {
            return (Utf16LeWithBom, 2);
        }

        try
        {
            // The whole buffer is decoded as a test. Empty and pure ASCII input count as UTF-8.
            Utf8Strict.GetString(bytes);
            return (Utf8Strict, 0);
        }
        catch (DecoderFallbackException)
        {
            return (Windows1251, 0);
        }
    }

    private static bool StartsWith(byte[] bytes, params byte[] prefix)
    {
        // An input shorter than the prefix never matches.
        if (bytes.Length < prefix.Length)
        {
            return false;
        }

        for (var i = 0; i < prefix.Length; i++)
        {
            if (bytes[i] != prefix[i])
            {
                return false;
            }
        }

        return true;
    }
}
