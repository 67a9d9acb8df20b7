/*
 * Tests the STL1 licence format end to end. LicenseFormat.Build signs a payload for one machine
 * fingerprint with an RSA key derived from a password; ParseHeader reads the version, dates and
 * fingerprint hash without any key; Verify checks the signature, the machine and the validity
 * window, and reports each failure as a CryptographicException whose message names it. Further
 * tests cover malformed input, deterministic key derivation, and the Seal helpers for HKDF and
 * AES-GCM.
 */
using System.Security.Cryptography;
using System.Text;
using StEditor.Licensing;
using Xunit;

namespace StEditor.Tests;

public class LicensingTests
{
    /// <summary>
    /// Created on first use and then shared by every test in the class.
    /// </summary>
    private static readonly Lazy<RSA> SigningKey = new(() => KeyDerivation.DeriveRsa("test-password"));
    /// <summary>
    /// Two 64-character hex fingerprints that differ in every digit, used as this machine and
    /// another one.
    /// </summary>
    private const string Machine = "00112233445566778899aabbccddeeff00112233445566778899aabbccddeeff";
    private const string OtherMachine = "ffeeddccbbaa99887766554433221100ffeeddccbbaa99887766554433221100";

    private static byte[] BuildLicense(DateTime issued, DateTime expires) =>
        LicenseFormat.Build(new LicensePayload { Edition = 2, Features = 7, ModelLimit = 3, SeatCount = 1, Name = "ООО Тест", Note = "n" },
            Machine, SigningKey.Value, issued, expires);

    /// <summary>
    /// Rebuilds the public key from the password through its base64 export, so verification uses
    /// only the public half, as the example program does.
    /// </summary>
    private static RSA PublicKey() => KeyDerivation.ImportPublicKey(KeyDerivation.ExportPublicKeyBase64("test-password"));

    [Fact]
    public void BuiltLicenseHasReadableHeaderAndVerifiesOnItsMachine()
    {
        var issued = DateTime.UtcNow.AddMinutes(-1);
        // DateTime.MaxValue as the expiry checks that the header carries the end date unchanged at
        // its upper limit.
        var license = BuildLicense(issued, DateTime.MaxValue);

        var header = LicenseFormat.ParseHeader(license);
        Assert.Equal(LicenseFormat.Version, header.Version);
        Assert.Equal(DateTime.MaxValue, header.ExpiresUtc);
        // The header holds the fingerprint hash, which reads back as lowercase hex of
        // FingerprintHash(Machine).
        Assert.Equal(Convert.ToHexString(LicenseFormat.FingerprintHash(Machine)).ToLowerInvariant(), header.FingerprintHashHex);

        // Passing the fingerprint in uppercase still verifies, so hex case does not matter for the
        // machine binding.
        var payload = LicenseFormat.Verify(license, Machine.ToUpperInvariant(), PublicKey());
        Assert.Equal(("ООО Тест", 7u, 3u), (payload.Name, payload.Features, payload.ModelLimit));
    }

    [Fact]
    public void VerifyRejectsTamperingOtherMachineOtherKeyAndExpiry()
    {
        var license = BuildLicense(DateTime.UtcNow.AddDays(-10), DateTime.UtcNow.AddDays(10));

        var tampered = (byte[])license.Clone();
        // Flipping one bit 30 bytes past the header must be caught as a bad signature.
        tampered[LicenseFormat.HeaderSize + 30] ^= 1;
        Assert.Contains("signature", Assert.Throws<CryptographicException>(() => LicenseFormat.Verify(tampered, Machine, PublicKey())).Message);
        // The wrong machine gives an "another machine" message; with a foreign RSA key only the
        // exception type is checked.
        Assert.Contains("another machine", Assert.Throws<CryptographicException>(() => LicenseFormat.Verify(license, OtherMachine, PublicKey())).Message);
        using var otherKey = RSA.Create(2048);
        Assert.Throws<CryptographicException>(() => LicenseFormat.Verify(license, Machine, otherKey));

        // An expiry of yesterday gives "expired", and an issue date three days ahead gives "not
        // yet valid".
        var expired = BuildLicense(DateTime.UtcNow.AddDays(-10), DateTime.UtcNow.AddDays(-1));
        Assert.Contains("expired", Assert.Throws<CryptographicException>(() => LicenseFormat.Verify(expired, Machine, PublicKey())).Message);
        var future = BuildLicense(DateTime.UtcNow.AddDays(3), DateTime.UtcNow.AddDays(30));
        Assert.Contains("not yet valid", Assert.Throws<CryptographicException>(() => LicenseFormat.Verify(future, Machine, PublicKey())).Message);
    }

    [Fact]
    public void MalformedInputIsRejected()
    {
        var license = BuildLicense(DateTime.UtcNow, DateTime.MaxValue);
        // ParseHeader rejects input one byte shorter than MinSize, and it rejects a wrong first
        // tag byte.
        Assert.Throws<CryptographicException>(() => LicenseFormat.ParseHeader(license[..(LicenseFormat.MinSize - 1)]));
        var badMagic = (byte[])license.Clone();
        badMagic[0] = (byte)'X';
        Assert.Throws<CryptographicException>(() => LicenseFormat.ParseHeader(badMagic));
        // Build refuses an expiry earlier than the issue time, and FingerprintBytes refuses a
        // three-character fingerprint.
        Assert.Throws<ArgumentException>(() => LicenseFormat.Build(new LicensePayload(), Machine, SigningKey.Value, DateTime.UtcNow, DateTime.UtcNow.AddDays(-1)));
        Assert.Throws<ArgumentException>(() => LicenseFormat.FingerprintBytes("abc"));

        // A single extra byte after a serialized payload makes Deserialize throw, so the payload
        // must be read to its exact end.
        var payload = new LicensePayload { Name = "x" }.Serialize();
        Assert.Throws<CryptographicException>(() => LicensePayload.Deserialize(payload.Concat(new byte[] { 0 }).ToArray()));
    }

    [Fact]
    public void KeyDerivationIsDeterministicPerPassword()
    {
        // Exporting the public key from the same password matches the derived signing key, a
        // different password gives a different key, the key is 2048 bits, and an empty password is
        // refused.
        Assert.Equal(KeyDerivation.ExportPublicKeyBase64("test-password"), Convert.ToBase64String(SigningKey.Value.ExportSubjectPublicKeyInfo()));
        Assert.NotEqual(KeyDerivation.ExportPublicKeyBase64("test-password"), KeyDerivation.ExportPublicKeyBase64("other-password"));
        Assert.Equal(2048, SigningKey.Value.KeySize);
        Assert.Throws<ArgumentException>(() => KeyDerivation.DeriveRsa(""));
    }

    [Fact]
    public void HkdfMatchesRfc5869AndAesGcmDetectsTampering()
    {
        // RFC 5869, test case 1.
        var okm = Seal.Hkdf(Convert.FromHexString("0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b0b"),
            Convert.FromHexString("000102030405060708090a0b0c"), Convert.FromHexString("f0f1f2f3f4f5f6f7f8f9"), 42);
        // With L = 42 the expected output is 42 bytes, which is 84 hex characters.
        Assert.Equal("3cb25f25faacd57a90434f64d0362f2a2d2d0a90cf1a5a4c5db02d56ecc4c5bf34007208d5b887185865", Convert.ToHexString(okm).ToLowerInvariant());

        var key = RandomNumberGenerator.GetBytes(32);
        var aad = Encoding.UTF8.GetBytes("header");
        var blob = Seal.SealAesGcm(key, Encoding.UTF8.GetBytes("payload"), aad);
        Assert.Equal("payload", Encoding.UTF8.GetString(Seal.UnsealAesGcm(key, blob, aad)));
        // Sealing the same input twice must give different blobs, so each call adds fresh
        // randomness.
        Assert.NotEqual(blob, Seal.SealAesGcm(key, Encoding.UTF8.GetBytes("payload"), aad));

        // Flipping the last byte of the blob must fail decryption, and a 27-byte blob is rejected
        // even when no aad is given.
        blob[^1] ^= 1;
        Assert.ThrowsAny<CryptographicException>(() => Seal.UnsealAesGcm(key, blob, aad));
        Assert.ThrowsAny<CryptographicException>(() => Seal.UnsealAesGcm(key, new byte[27]));
    }
}
