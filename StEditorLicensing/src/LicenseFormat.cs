/*
 * Defines the signed, machine-bound license file and the payload it carries. LicensePayload
 * serializes its fields to a compact little-endian binary form. Build encrypts that form with
 * AES-GCM under a key derived from the machine fingerprint and the file's random IV, authenticates
 * the header as associated data, and signs header plus ciphertext with RSA. Verify undoes this in
 * order: signature, fingerprint hash, time window, then decryption and deserialization, throwing
 * CryptographicException at the first failure. ParseHeader reads the plaintext header without any
 * cryptographic check.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace StEditor.Licensing;

public sealed class LicensePayload
{
    /// <summary>
    /// This value is written first and checked on read; Deserialize rejects any other value.
    /// </summary>
    public const ushort SchemaVersion = 1;
    public ushort Edition;
    public uint Features;
    public uint ModelLimit;
    public uint SeatCount;
    public string Name = "";
    public string Note = "";

    public byte[] Serialize()
    {
        // A null Name or Note is written as empty. The length check below keeps each length within
        // its ushort prefix.
        var nameBytes = Encoding.UTF8.GetBytes(Name ?? "");
        var noteBytes = Encoding.UTF8.GetBytes(Note ?? "");
        if (nameBytes.Length > 65535 || noteBytes.Length > 65535) throw new ArgumentException("name/note too long");

        using var ms = new MemoryStream();
        using var bw = new BinaryWriter(ms);
        // The layout is 2+2+4+4+4 fixed bytes, then a 2-byte length and the bytes for Name, then
        // the same for Note. For example, Name "Ann" with an empty Note gives 20 + 3 = 23 bytes;
        // BinaryWriter writes little-endian.
        bw.Write(SchemaVersion);
        bw.Write(Edition);
        bw.Write(Features);
        bw.Write(ModelLimit);
        bw.Write(SeatCount);
        bw.Write((ushort)nameBytes.Length);
        bw.Write(nameBytes);
        bw.Write((ushort)noteBytes.Length);
        bw.Write(noteBytes);
        bw.Flush();
        return ms.ToArray();
    }

    public static LicensePayload Deserialize(byte[] data)
    {
        using var ms = new MemoryStream(data);
        using var br = new BinaryReader(ms);
        var schema = br.ReadUInt16();
        if (schema != SchemaVersion) throw new CryptographicException("unsupported payload schema");
        var payload = new LicensePayload
        {
            Edition = br.ReadUInt16(),
            Features = br.ReadUInt32(),
            ModelLimit = br.ReadUInt32(),
            SeatCount = br.ReadUInt32()
        };
        var nameLen = br.ReadUInt16();
        payload.Name = Encoding.UTF8.GetString(br.ReadBytes(nameLen));
        var noteLen = br.ReadUInt16();
        payload.Note = Encoding.UTF8.GetString(br.ReadBytes(noteLen));
        // Rejects data that continues past the Note field.
        if (br.BaseStream.Position != data.Length) throw new CryptographicException("license payload has trailing bytes");
        return payload;
    }
}

// STL1 file container format:
//
//  offset  size  field
//  0       4     "STL1"
//  4       2     version
//  6       2     flags
//  8       8     issued unix sec
//  16      8     expires unix sec (0 = perpetual)
//  24      32    SHA256 of fingerprint bytes (allowed machine binding)
//  56      16    IV
//  72      N     AES-GCM(ciphertext) where key = HKDF(fingerprintBytes, salt=IV, info) -> 32 bytes,
//                  AAD = the 72 header bytes, ciphertext = serialized payload
// tail    256     RSASSA-PKCS1-v1_5-SHA256(file[0..end-256))
//
// Binding to fingerprint is proven by AES-GCM decryption succeeding (wrong machine -> wrong key -> tag mismatch).
// The RSA signature adds proof of origin; a stranger cannot forge a license bound to someone else's machine.
public static class LicenseFormat
{
    public const string MagicText = "STL1";
    public const ushort Version = 1;
    public const int HeaderSize = 72;
    public const int SignatureSize = 256;
    /// <summary>
    /// This is the 72-byte header, plus the 28 bytes of nonce and tag that even an empty sealed
    /// payload carries, plus the 256-byte signature: 356 bytes.
    /// </summary>
    public const int MinSize = HeaderSize + 28 + SignatureSize;
    static readonly byte[] MagicBytes = Encoding.ASCII.GetBytes(MagicText);
    /// <summary>
    /// This is the HKDF info string. Changing it changes every payload key, so existing files would
    /// no longer decrypt.
    /// </summary>
    const string PayloadInfo = "stval.license.payload.v1";

    // Parses the 64-hex machine fingerprint into its 32 bytes.
    public static byte[] FingerprintBytes(string fingerprintHex)
    {
        if (string.IsNullOrEmpty(fingerprintHex)) throw new ArgumentException("fingerprint is empty");
        // Case and surrounding whitespace are ignored. Convert.ToByte with base 16 throws
        // FormatException on a non-hex pair.
        var hex = fingerprintHex.Trim().ToLowerInvariant();
        if (hex.Length != 64) throw new ArgumentException("fingerprint must be 64 hex chars");

        var bytes = new byte[32];
        for (int i = 0; i < 32; i++) bytes[i] = Convert.ToByte(hex.Substring(i * 2, 2), 16);
        return bytes;
    }

    public static byte[] FingerprintHash(string fingerprintHex)
    {
        using var sha = SHA256.Create();
        // The header stores this hash rather than the fingerprint, so the file identifies its
        // machine without containing the bytes the payload key is derived from.
        return sha.ComputeHash(FingerprintBytes(fingerprintHex));
    }

    // Header fields are fixed-width little-endian.
    static void WriteU16(byte[] buffer, int offset, ushort value)
    {
        // Writes low byte first; for example, 0x0102 is stored as 02 01.
        buffer[offset] = (byte)value;
        buffer[offset + 1] = (byte)(value >> 8);
    }

    static void WriteU64(byte[] buffer, int offset, ulong value)
    {
        for (int i = 0; i < 8; i++) buffer[offset + i] = (byte)(value >> (8 * i));
    }

    static ulong ReadU64(byte[] buffer, int offset)
    {
        ulong out_ = 0;
        for (int i = 0; i < 8; i++) out_ |= (ulong)buffer[offset + i] << (8 * i);
        return out_;
    }

    static ulong ToUnix(DateTime value)
    {
        // SpecifyKind only relabels the value, so a local or unspecified time is read as if it
        // were already UTC. Callers must therefore pass UTC times.
        var utc = DateTime.SpecifyKind(value, DateTimeKind.Utc);
        return (ulong)new DateTimeOffset(utc).ToUnixTimeSeconds();
    }

    // Server side: build and sign.
    public static byte[] Build(LicensePayload payload, string fingerprintHex, RSA signingKey, DateTime issuedUtc, DateTime expiresUtc, ushort flags = 0)
    {
        var fpBytes = FingerprintBytes(fingerprintHex);
        var fpHash = FingerprintHash(fingerprintHex);

        ulong issued = ToUnix(issuedUtc);
        // DateTime.MaxValue marks a perpetual license and is stored as 0, which ParseHeader maps
        // back.
        ulong expires = expiresUtc == DateTime.MaxValue ? 0UL : ToUnix(expiresUtc);
        if (expires != 0 && expires <= issued) throw new ArgumentException("expires must be later than issued");

        var header = new byte[HeaderSize];
        MagicBytes.CopyTo(header, 0);
        WriteU16(header, 4, Version);
        WriteU16(header, 6, flags);
        WriteU64(header, 8, issued);
        WriteU64(header, 16, expires);
        fpHash.CopyTo(header, 24);
        // A fresh random IV is used for each license and serves as the HKDF salt, so two licenses
        // for the same machine get different payload keys.
        var iv = RandomNumberGenerator.GetBytes(16);
        iv.CopyTo(header, 56);

        var key = Seal.Hkdf(fpBytes, iv, Encoding.UTF8.GetBytes(PayloadInfo), 32);
        // The header is the associated data, so changing any header byte, including the expiry,
        // makes decryption fail. The sealed blob carries its own 12-byte nonce, separate from this
        // IV.
        var cipher = Seal.SealAesGcm(key, payload.Serialize(), header);

        var unsigned = new byte[HeaderSize + cipher.Length];
        header.CopyTo(unsigned, 0);
        cipher.CopyTo(unsigned, HeaderSize);

        // Signs header plus ciphertext with PKCS#1 v1.5 and SHA-256. A 256-byte signature requires
        // a 2048-bit key, which is what KeyDerivation produces.
        var sig = signingKey.SignData(unsigned, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (sig.Length != SignatureSize) throw new CryptographicException("unexpected signature size");

        var full = new byte[unsigned.Length + SignatureSize];
        unsigned.CopyTo(full, 0);
        sig.CopyTo(full, unsigned.Length);
        return full;
    }

    /// <summary>
    /// Decoded view of the plaintext header returned by ParseHeader.
    /// </summary>
    public sealed class Header
    {
        public ushort Version;
        public ushort Flags;
        public DateTime IssuedUtc;
        public DateTime ExpiresUtc;
        public string FingerprintHashHex = "";
    }

    // Header fields are public by design (binding/expiry check). Integrity comes from Verify().
    public static Header ParseHeader(byte[]? license)
    {
        if (license == null || license.Length < MinSize) throw new CryptographicException("license is too short");
        // The magic is checked here, but the version is checked only after all fields are decoded.
        if (!license.AsSpan(0, 4).SequenceEqual(MagicBytes)) throw new CryptographicException("bad license magic");

        var h = new Header
        {
            Version = (ushort)(license[4] | (license[5] << 8)),
            Flags = (ushort)(license[6] | (license[7] << 8)),
            IssuedUtc = DateTimeOffset.FromUnixTimeSeconds((long)ReadU64(license, 8)).UtcDateTime
        };
        var expires = ReadU64(license, 16);
        // An expiry of 0 maps back to DateTime.MaxValue, the reverse of Build's mapping.
        h.ExpiresUtc = expires == 0 ? DateTime.MaxValue : DateTimeOffset.FromUnixTimeSeconds((long)expires).UtcDateTime;
        h.FingerprintHashHex = Convert.ToHexString(license.AsSpan(24, 32)).ToLowerInvariant();

        if (h.Version != Version) throw new CryptographicException("unsupported license version");
        return h;
    }

    // Verifies RSA signature, fingerprint hash and expiry, then decrypts the payload.
    public static LicensePayload Verify(byte[] license, string fingerprintHex, RSA publicKey)
    {
        if (license == null || license.Length < MinSize) throw new CryptographicException("license is too short");

        // The signature is the last 256 bytes, and everything before it (header and sealed
        // payload) is what was signed.
        int unsignedLength = license.Length - SignatureSize;
        var unsigned = license.AsSpan(0, unsignedLength).ToArray();
        var sig = license.AsSpan(unsignedLength, SignatureSize).ToArray();

        if (!publicKey.VerifyData(unsigned, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
            throw new CryptographicException("license signature is invalid");

        var fileHash = license.AsSpan(24, 32).ToArray();
        var fpHash = FingerprintHash(fingerprintHex);
        // Compares the header's stored hash with the hash of the caller's fingerprint.
        // FixedTimeEquals takes the same time wherever the bytes differ.
        if (!CryptographicOperations.FixedTimeEquals(fileHash, fpHash))
            throw new CryptographicException("license is bound to another machine");

        // Expiry is checked before decryption; validity within a day accounts for clock skew.
        var issued = (long)ReadU64(license, 8);
        var expires = (long)ReadU64(license, 16);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // A license is accepted from one day (86400 s) before its issue time; for example, issued
        // at 1000000 accepts now ≥ 913600. An expiry of 0 never expires.
        if (now < issued - 86400) throw new CryptographicException("license is not yet valid");
        if (expires != 0 && now > expires) throw new CryptographicException("license has expired");

        var fpBytes = FingerprintBytes(fingerprintHex);
        var iv = license.AsSpan(56, 16).ToArray();
        // Uses the same derivation as Build, so the fingerprint bytes and the stored IV must both
        // match. Otherwise the key differs and GCM decryption throws.
        var key = Seal.Hkdf(fpBytes, iv, Encoding.UTF8.GetBytes(PayloadInfo), 32);
        var cipher = license.AsSpan(HeaderSize, unsignedLength - HeaderSize).ToArray();
        // The whole 72-byte header is passed as associated data, exactly as Build used it.
        var plain = Seal.UnsealAesGcm(key, cipher, license.AsSpan(0, HeaderSize).ToArray());

        return LicensePayload.Deserialize(plain);
    }
}
