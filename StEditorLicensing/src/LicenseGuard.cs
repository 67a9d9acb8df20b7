using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace StEditor.Licensing;

public static class LicenseGuard
{
    const string Dll = "NativeGuard.dll";

    [DllImport(Dll, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
    static extern int NgFingerprint(StringBuilder buffer, int capacity);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int NgActivate(byte[]? license, int length);

    [DllImport(Dll, CallingConvention = CallingConvention.Cdecl)]
    static extern int NgUnwrapStatic(StringBuilder context, byte[] blob, int blobLength, byte[] output, int outputCapacity);

    public static bool Available
    {
        get
        {
            // A missing native module or entry point reports false instead of throwing. Other
            // native failures still propagate.
            try { return Fingerprint() != null; }
            catch (DllNotFoundException) { return false; }
            catch (EntryPointNotFoundException) { return false; }
        }
    }

    // 64-hex machine fingerprint, or null if the native module returns none.
    public static string? Fingerprint()
    {
        var sb = new StringBuilder(128);
        var rc = NgFingerprint(sb, sb.Capacity);
        // Only a return of exactly 64 characters counts as a fingerprint. Any other code yields
        // null.
        return rc == 64 ? sb.ToString() : null;
    }

    // Passes the license to the native module; returns its rc, or -2 for an empty license.
    public static int Activate(byte[]? license)
    {
        // An empty license is never passed to native code.
        if (license == null || license.Length == 0) return -2;
        return NgActivate(license, license.Length);
    }

    // Decrypts a protected container. Returns the NativeGuard rc,
    //  -3 for an empty blob, -10 / -11 when the native module or its entry point is missing.
    public static int UnwrapStatic(string context, byte[]? blob, out byte[] plain)
    {
        var ctx = new StringBuilder(context ?? "");
        var len = blob?.Length ?? 0;
        if (len <= 0)
        {
            plain = Array.Empty<byte>();
            return -3;
        }

        // The output buffer is the size of the blob, so the native call can write at most the
        // blob's length.
        plain = new byte[len];
        try
        {
            return NgUnwrapStatic(ctx, blob!, blob!.Length, plain, plain.Length);
        }
        catch (DllNotFoundException)
        {
            // When native code is unavailable, the output is still filled deterministically.
            // Callers must check the return code rather than the bytes.
            FillGarbage(plain, context);
            return -10;
        }
        catch (EntryPointNotFoundException)
        {
            FillGarbage(plain, context);
            return -11;
        }
    }

    // Without the native module the output is filled with a digest of the context instead of plaintext.
    static void FillGarbage(byte[] output, string context)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes(context ?? ""));
        // The 32-byte digest repeats to fill the buffer. For example, byte 40 takes digest byte 8.
        for (int i = 0; i < output.Length; i++) output[i] = digest[i % digest.Length];
    }
}
