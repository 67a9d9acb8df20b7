/*
 * Keeps one license file per Windows user in a folder under local application data, encrypted with
 * DPAPI in the current-user scope plus fixed extra entropy. A separate marker file records a
 * registration reset requested by the user. While the marker exists TryLoad returns nothing, and
 * only a successful TrySave removes it. Every method turns failures into a false, null or silent
 * return instead of throwing.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace StEditor.Licensing;

// Individual license storage in %LOCALAPPDATA%: license.dat = STL1 file, DPAPI-protected (CurrentUser).
// Binding is still to the machine fingerprint; DPAPI defends against trivial license copying.
public static class LicenseStore
{
    /// <summary>
    /// The same entropy bytes are passed to both Protect and Unprotect. Changing them makes
    /// previously stored files unreadable.
    /// </summary>
    static readonly byte[] Entropy = Encoding.UTF8.GetBytes("st-editor/license/store/v1/3d7a91c4e5b2086f");

    public static string StorePath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalmenexStEditor");
            return Path.Combine(dir, "license.dat");
        }
    }

    static string ResetMarkerPath
    {
        get
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalmenexStEditor");
            return Path.Combine(dir, "registration.reset");
        }
    }

    public static bool IsRegistrationReset
    {
        get
        {
            // Any I/O error counts as not reset.
            try { return File.Exists(ResetMarkerPath); }
            catch (Exception) { return false; }
        }
    }

    public static bool TrySave(byte[] license)
    {
        try
        {
            var dir = Path.GetDirectoryName(StorePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var protectedData = ProtectedData.Protect(license, Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(StorePath, protectedData);
            // Saving a new license clears a pending reset, so TryLoad returns the license again.
            if (File.Exists(ResetMarkerPath)) File.Delete(ResetMarkerPath);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static byte[]? TryLoad()
    {
        try
        {
            // The reset marker takes precedence over an existing license file.
            if (IsRegistrationReset) return null;
            if (!File.Exists(StorePath)) return null;
            // Unprotect fails, and the method yields null, if the file was written by another user
            // or has been altered.
            return ProtectedData.Unprotect(File.ReadAllBytes(StorePath), Entropy, DataProtectionScope.CurrentUser);
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static void Clear()
    {
        try
        {
            if (File.Exists(StorePath)) File.Delete(StorePath);
        }
        catch (Exception) { }
    }

    public static bool ResetRegistration()
    {
        try
        {
            var dir = Path.GetDirectoryName(ResetMarkerPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The marker is written before the license is deleted. If the delete fails, the marker
            // alone still hides the license from TryLoad.
            File.WriteAllText(ResetMarkerPath, "Registration reset by user.");
            try { if (File.Exists(StorePath)) File.Delete(StorePath); } catch (Exception) { }
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }
}
