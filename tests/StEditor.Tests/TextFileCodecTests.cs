/*
 * Checks that file bytes are decoded by their byte-order mark, that BOM-less bytes are read as
 * UTF-8 when valid and as code page 1251 otherwise, and that writing keeps the file's encoding
 * until the text no longer fits it.
 */
using System.Text;
using Xunit;

namespace StEditor.Tests;

public class TextFileCodecTests
{
    [Fact]
    public void BomsAreDetectedAndStrippedAndForeignBytesReadAsWindows1251()
    {
        var utf8Bom = TextFileCodec.Read(new byte[] { 0xEF, 0xBB, 0xBF, (byte)'x' });
        Assert.Equal(("x", 65001, 3), (utf8Bom.Text, utf8Bom.Encoding.CodePage, utf8Bom.Encoding.GetPreamble().Length));
        var utf16 = TextFileCodec.Read(new byte[] { 0xFF, 0xFE, (byte)'y', 0 });
        Assert.Equal(("y", 1200), (utf16.Text, utf16.Encoding.CodePage));
        // A UTF-16 little-endian mark followed by two zero bytes must be read as UTF-32, not
        // UTF-16.
        var utf32 = TextFileCodec.Read(new byte[] { 0xFF, 0xFE, 0, 0, (byte)'z', 0, 0, 0 });
        Assert.Equal(("z", 12000), (utf32.Text, utf32.Encoding.CodePage));
        var plain = TextFileCodec.Read(Encoding.UTF8.GetBytes("Привет"));
        // Valid UTF-8 without a mark is read as UTF-8 whose preamble is empty, so saving it adds
        // no BOM.
        Assert.Equal(("Привет", 0), (plain.Text, plain.Encoding.GetPreamble().Length));

        var cyrillic = TextFileCodec.Read(new byte[] { 0xCF, 0xF3, 0xEC, 0xEF });
        Assert.Equal(("Пумп", 1251), (cyrillic.Text, cyrillic.Encoding.CodePage));
    }

    [Fact]
    public void WriteKeepsTheFilesEncodingOrFallsBackToUtf8()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "a.st");
        File.WriteAllBytes(path, new byte[] { 0xCF, 0xF3, 0xEC, 0xEF });
        var read = TextFileCodec.Read(path);

        // When the text fits, Write returns the very encoding it was given, and the file's bytes
        // stay in that single-byte code page.
        Assert.Same(read.Encoding, TextFileCodec.Write(path, "Насос", read.Encoding));
        Assert.Equal(new byte[] { 0xCD, 0xE0, 0xF1, 0xEE, 0xF1 }, File.ReadAllBytes(path));

        // A character that code page 1251 cannot represent makes Write switch to UTF-8 and return
        // it, so the caller knows the file's encoding changed.
        var used = TextFileCodec.Write(path, "Насос 中", read.Encoding);
        Assert.Equal(65001, used.CodePage);
        Assert.Equal("Насос 中", TextFileCodec.Read(path).Text);
    }
}
