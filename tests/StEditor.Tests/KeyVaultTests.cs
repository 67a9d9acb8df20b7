/*
 * Checks that KeyVault stores an API key as a "dpapi$2$" string that hides the key and decrypts
 * back to it, masks keys for display, and moves "enc$1$" and plain values to the new form. Values
 * it cannot decode give an empty key instead of an exception. The last test checks where an
 * LlmModelEntry gets its key, depending on its ProtectedResource.
 */
using Xunit;

namespace StEditor.Tests;

public class KeyVaultTests
{
    [Fact]
    public void KeyIsStoredInDpapiFormAndMasked()
    {
        var stored = KeyVault.Protect("sk-1234567890abcdef");
        Assert.StartsWith("dpapi$2$", stored);
        Assert.DoesNotContain("1234567890", stored);
        Assert.Equal("sk-1234567890abcdef", KeyVault.Unprotect(stored));
        // Masking keeps the first five and last five characters of a long key, while the
        // 12-character key comes back as stars only.
        Assert.Equal("sk-12**********bcdef", KeyVault.Mask("sk-1234567890abcdef"));
        Assert.Equal("************", KeyVault.Mask("123456789012"));
        // An empty key stays empty instead of being encrypted.
        Assert.Equal("", KeyVault.Protect(""));
    }

    [Fact]
    public void LegacyAndPlainValuesMigrateAndBrokenOnesGiveNoKey()
    {
        // The legacy value is "enc$1$", base64 bytes, "$", base64 text; Reprotect turns it into
        // "dpapi$2$" with the same plaintext, and running Reprotect again on that result changes
        // nothing.
        var legacy = "enc$1$" + Convert.ToBase64String(new byte[] { 1, 2, 3 }) + "$" + Convert.ToBase64String("secret"u8.ToArray());
        var migrated = KeyVault.Reprotect(legacy);
        Assert.StartsWith("dpapi$2$", migrated);
        Assert.Equal(KeyVault.Unprotect(legacy), KeyVault.Unprotect(migrated));
        Assert.Equal(migrated, KeyVault.Reprotect(migrated));

        // A value without a known prefix is read as the key itself, and it still reads back after
        // Reprotect.
        Assert.Equal("plain-key", KeyVault.Unprotect("plain-key"));
        Assert.Equal("plain-key", KeyVault.Unprotect(KeyVault.Reprotect("plain-key")));
        // An "enc$1$" value with too few parts, a "dpapi$2$" value that is not base64, and one
        // holding 40 zero bytes each yield "".
        Assert.Equal("", KeyVault.Unprotect("enc$1$only-three"));
        Assert.Equal("", KeyVault.Unprotect("dpapi$2$not*base64"));
        Assert.Equal("", KeyVault.Unprotect("dpapi$2$" + Convert.ToBase64String(new byte[40])));
    }

    [Fact]
    public void ModelKeyComesFromItsSource()
    {
        // SetKey on a new entry marks it "custom" and stores the key encrypted, and SetKey("")
        // empties KeyEnc.
        var custom = new LlmModelEntry();
        custom.SetKey("user-key");
        Assert.Equal(("custom", "user-key"), (custom.ProtectedResource, custom.KeyPlain()));
        custom.SetKey("");
        Assert.Equal("", custom.KeyEnc);

        // Built-in keys: the NativeGuard stand-in unwraps no container, and bothub also needs a licence.
        Assert.Equal("", new LlmModelEntry { ProtectedResource = "hyperqwen" }.KeyPlain());
        Assert.Equal("", new LlmModelEntry { ProtectedResource = "bothub", KeyEnc = KeyVault.Protect("x") }.KeyPlain());
        // The "legacy-locked" source also gives no key, even though it holds a protected one.
        Assert.Equal("", new LlmModelEntry { ProtectedResource = "legacy-locked", KeyEnc = KeyVault.Protect("x") }.KeyPlain());
        Assert.Equal("", CriticalData.BothubKey);
    }
}
