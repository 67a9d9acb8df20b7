/*
 * Turns a password into a deterministic RSA key pair, so the same password always yields the same
 * 2048-bit key. DeriveParameters stretches the password with PBKDF2 into a 32-byte seed.
 * CreateParametersFromSeed feeds that seed to a SeededHashStream, whose counter advances across
 * calls. It draws odd 1024-bit candidates until two distinct probable primes give a 2048-bit
 * modulus, and pads the resulting parameters to the fixed lengths RSA.ImportParameters expects.
 * The other public methods wrap those parameters as an RSA object, or export and re-import the
 * public half as Base64 SubjectPublicKeyInfo.
 */
using System;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace StEditor.Licensing;

public static class KeyDerivation
{
    /// <summary>
    /// The salt is a constant, so derivation is reproducible and depends only on the password.
    /// </summary>
    static readonly byte[] KdfSalt = Encoding.UTF8.GetBytes("StEditor.Licensing.KDF.v1");
    const int Pbkdf2Iterations = 120000;
    const int PrimeBits = 1024;

    public static RSA DeriveRsa(string password)
    {
        var p = DeriveParameters(password);
        var rsa = RSA.Create();
        rsa.ImportParameters(p);
        return rsa;
    }

    public static RSAParameters DeriveParameters(string password)
    {
        if (string.IsNullOrEmpty(password)) throw new ArgumentException("password is empty", nameof(password));

        // These 32 bytes of PBKDF2-SHA256 output form the whole seed, and every later prime comes
        // from hashing them. Changing the salt, iteration count or length therefore changes every
        // derived key.
        var seed = Rfc2898DeriveBytes.Pbkdf2(password, KdfSalt, Pbkdf2Iterations, HashAlgorithmName.SHA256, 32);
        return CreateParametersFromSeed(seed);
    }

    public static string ExportPublicKeyBase64(string password)
    {
        // The full key pair is rebuilt only to export its public half, and the RSA object is
        // disposed on return.
        using var rsa = DeriveRsa(password);
        return Convert.ToBase64String(rsa.ExportSubjectPublicKeyInfo());
    }

    public static RSA ImportPublicKey(string base64)
    {
        var rsa = RSA.Create();
        rsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(base64), out _);
        return rsa;
    }

    static RSAParameters CreateParametersFromSeed(byte[] seed)
    {
        var stream = new SeededHashStream(seed);
        // p and q are drawn from one stream in sequence, so the order of these calls fixes which
        // primes a password produces.
        var p = NextPrime(stream);
        var q = NextPrime(stream);
        while (q == p) q = NextPrime(stream);

        // Both primes have their top bit set, so p*q has 2047 or 2048 bits. The loop below keeps p
        // and redraws only q until the product reaches 2048 bits.
        var n = p * q;
        // force modulus to exactly 2048 bits
        while (n.GetBitLength() != PrimeBits * 2)
        {
            q = NextPrime(stream);
            if (q == p) continue;
            n = p * q;
        }

        var phi = (p - 1) * (q - 1);
        var e = new BigInteger(65537);
        // Since 65537 is prime, this fails only when 65537 divides p-1 or q-1.
        if (BigInteger.GreatestCommonDivisor(e, phi) != 1) throw new CryptographicException("key derivation failed");

        var d = ModInverse(e, phi);

        // Modulus and D are padded to 256 bytes and the CRT values to 128 bytes. The exponent
        // 65537 is 0x010001, which takes three bytes.
        return new RSAParameters
        {
            Modulus = ToFixed(n, 256),
            Exponent = ToFixed(e, 3),
            D = ToFixed(d, 256),
            P = ToFixed(p, 128),
            Q = ToFixed(q, 128),
            DP = ToFixed(d % (p - 1), 128),
            DQ = ToFixed(d % (q - 1), 128),
            InverseQ = ToFixed(ModInverse(q, p), 128)
        };
    }

    static BigInteger NextPrime(SeededHashStream stream)
    {
        BigInteger candidate;
        do
        {
            // Candidates are not stepped upward: each one that fails the test is discarded and a
            // fresh one is drawn from the stream.
            candidate = stream.NextCandidate();
        } while (!IsProbablePrime(candidate));
        return candidate;
    }

    // Trial division by small primes, then Miller-Rabin with fixed bases
    static readonly long[] SmallPrimes = { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37, 41, 43, 47, 53, 59, 61, 67, 71, 73, 79, 83, 89, 97, 101, 103, 107, 109, 113, 127, 131, 137, 139, 149, 151 };
    static readonly BigInteger[] MrBases = { 2, 3, 5, 7, 11, 13, 17, 19, 23, 29, 31, 37 };

    static bool IsProbablePrime(BigInteger n)
    {
        if (n < 2) return false;
        foreach (var sp in SmallPrimes)
        {
            // A hit on a small prime returns true only when n is that prime itself; for example, 7
            // returns true and 21 returns false.
            if (n % sp == 0) return n == sp;
        }

        // Writes n-1 as d*2^r with d odd; for example, n = 13 gives d = 3 and r = 2.
        var d = n - 1;
        int r = 0;
        while (d % 2 == 0)
        {
            d /= 2;
            r++;
        }

        foreach (var a in MrBases)
        {
            // Bases that are not below n are skipped.
            if (a >= n) continue;
            var x = BigInteger.ModPow(a, d, n);
            // If x is 1 or n-1, base a gives no evidence of compositeness. Otherwise one of up to
            // r-1 squarings must reach n-1, or n is composite.
            if (x == 1 || x == n - 1) continue;
            bool composite = true;
            for (int i = 0; i < r - 1; i++)
            {
                x = BigInteger.ModPow(x, 2, n);
                if (x == n - 1) { composite = false; break; }
            }
            if (composite) return false;
        }

        return true;
    }

    static BigInteger ModInverse(BigInteger value, BigInteger modulus)
    {
        // Extended Euclid: at the end, a holds gcd(value, modulus) and x holds the coefficient
        // with value*x ≡ a.
        BigInteger a = value, b = modulus;
        BigInteger x = 1, y = 0;
        while (b != 0)
        {
            var q = a / b;
            (a, b) = (b, a - q * b);
            (x, y) = (y, x - q * y);
        }
        if (a != 1) throw new CryptographicException("modular inverse does not exist");
        // x can be negative. For example, ModInverse(3, 7) ends with x = -2, which normalizes to
        // 5, and 3*5 = 15 ≡ 1 mod 7.
        return ((x % modulus) + modulus) % modulus;
    }

    static byte[] ToFixed(BigInteger value, int length)
    {
        // Bytes are big-endian and unsigned, left-padded with zeros, so a 255-byte D becomes 256
        // bytes with a leading 0.
        var bytes = value.ToByteArray(isUnsigned: true, isBigEndian: true);
        var result = new byte[length];
        if (bytes.Length > length) throw new CryptographicException("rsa parameter overflow");
        Array.Copy(bytes, 0, result, length - bytes.Length, bytes.Length);
        return result;
    }

    sealed class SeededHashStream
    {
        readonly byte[] _seed;
        uint _counter;

        public SeededHashStream(byte[] seed) => _seed = seed;

        public BigInteger NextCandidate()
        {
            var buffer = new byte[128]; // 1024 bit
            int produced = 0;
            while (produced < buffer.Length)
            {
                // Each candidate uses four SHA-256 hashes of the seed plus counter. The counter
                // persists across calls, so successive candidates differ.
                _counter++;
                using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                h.AppendData(_seed);
                h.AppendData(BitConverter.GetBytes(_counter));
                var hash = h.GetHashAndReset();
                int take = Math.Min(hash.Length, buffer.Length - produced);
                Array.Copy(hash, 0, buffer, produced, take);
                produced += take;
            }
            // top bit set -> exactly 1024 bits, odd
            buffer[^1] |= 0x80;
            buffer[0] |= 0x01;
            // The buffer is read little-endian, so buffer[^1] is the most significant byte and
            // buffer[0] the least. The two OR operations above therefore force exactly 1024 bits
            // and an odd value.
            return new BigInteger(buffer, isUnsigned: true, isBigEndian: false);
        }
    }
}
