using System.Text;
using StEditor.Licensing;
using Xunit;

namespace StEditor.Tests;

public class LicenseGatewayTests
{
    /// <summary>
    /// The "STL1" tag followed by MinSize zero bytes: the tag is right but everything after it is
    /// zero.
    /// </summary>
    private static readonly byte[] Stl1File = Encoding.ASCII.GetBytes("STL1").Concat(new byte[LicenseFormat.MinSize]).ToArray();

    [Fact]
    public void StartWithoutLicenseLeavesDemoAndEveryInputGetsTheGuardsCode()
    {
        // With no stored licence, Start leaves Status at -1 and the fingerprint is 64 lowercase
        // hex digits.
        LicenseGateway.Start();
        Assert.Equal(-1, LicenseGateway.Status);
        Assert.False(LicenseGateway.Activated);
        Assert.Matches("^[0-9a-f]{64}$", LicenseGateway.Fingerprint);

        var dir = Directory.CreateTempSubdirectory().FullName;
        var binary = Path.Combine(dir, "license.dat");
        File.WriteAllBytes(binary, Stl1File);
        var base64 = Path.Combine(dir, "license.txt");
        // The base64 file is wrapped in quotes and ends in CRLF, so ActivateFromFile must strip
        // both, just as it strips the spaces and quotes around the binary path below.
        File.WriteAllText(base64, "\"" + Convert.ToBase64String(Stl1File) + "\"\r\n");

        // The NativeGuard stand-in holds no signing key: an STL1 file is refused with -4.
        Assert.Equal(-4, LicenseGateway.ActivateFromFile("  \"" + binary + "\" "));
        Assert.Equal(-4, LicenseGateway.ActivateFromFile(base64));
        Assert.Equal(-4, LicenseGateway.ActivateFromBase64(Convert.ToBase64String(Stl1File)));
        // Status keeps the code of the last activation attempt.
        Assert.Equal(-4, LicenseGateway.Status);
        // Code -2 covers 64 zero bytes given as base64, a blank string and an empty path alike.
        Assert.Equal(-2, LicenseGateway.ActivateFromBase64(Convert.ToBase64String(new byte[64])));
        Assert.Equal(-2, LicenseGateway.ActivateFromBase64("  "));
        Assert.Equal(-2, LicenseGateway.ActivateFromFile(""));
        // Code -3 covers a missing file, text that is not base64, and 33 'A' characters, which is
        // not a valid base64 length because 33 is not a multiple of 4.
        Assert.Equal(-3, LicenseGateway.ActivateFromFile(Path.Combine(dir, "missing.dat")));
        Assert.Equal(-3, LicenseGateway.ActivateFromBase64("это не лицензия"));
        Assert.Equal(-3, LicenseGateway.ActivateFromBase64(new string('A', 33)));
        // After all these failures nothing is activated and nothing was written to the store.
        Assert.False(LicenseGateway.Activated);
        Assert.Null(LicenseStore.TryLoad());
    }

    [Fact]
    public void ClockRollbackBlocksActivationUntilTheClockIsRight()
    {
        // The clock stamp is a real file shared with other tests, so the finally block deletes it
        // and runs VerifyAndAdvance again so the rollback flag does not leak out of this test.
        var clockFile = TestEnvironment.UserFile("JalmenexStEditor", "clock.dat");
        try
        {
            Assert.True(ClockGuard.VerifyAndAdvance());
            // After a successful check the file holds a tick count no later than now.
            Assert.True(long.Parse(File.ReadAllText(clockFile)) <= DateTime.UtcNow.Ticks);

            // A stamp one day ahead makes the clock look rolled back, and Activate then returns
            // -13 for the same file that otherwise gives -4, so the rollback check comes first.
            File.WriteAllText(clockFile, DateTime.UtcNow.AddDays(1).Ticks.ToString());
            Assert.False(ClockGuard.VerifyAndAdvance());
            Assert.True(ClockGuard.RollbackDetected);
            Assert.Equal(-13, LicenseGateway.Activate(Stl1File));
        }
        finally
        {
            File.Delete(clockFile);
            Assert.True(ClockGuard.VerifyAndAdvance());
        }

        // Once the stamp is gone and rewritten, the rollback flag is cleared.
        Assert.False(ClockGuard.RollbackDetected);
    }

    [Fact]
    public void StoreKeepsLicenseEncryptedUntilRegistrationReset()
    {
        // The licence text contains "STL1" so the next check can confirm the store file does not
        // hold it in readable form.
        var license = Encoding.UTF8.GetBytes("STL1 лицензия");
        Assert.True(LicenseStore.TrySave(license));
        Assert.DoesNotContain("STL1", Encoding.UTF8.GetString(File.ReadAllBytes(LicenseStore.StorePath)));
        Assert.Equal(license, LicenseStore.TryLoad());

        // After ResetRegistration, TryLoad returns null even though a licence was saved, and the
        // next TrySave clears the reset flag.
        Assert.True(LicenseStore.ResetRegistration());
        Assert.True(LicenseStore.IsRegistrationReset);
        Assert.Null(LicenseStore.TryLoad());

        Assert.True(LicenseStore.TrySave(license));
        Assert.False(LicenseStore.IsRegistrationReset);
        // A store file of 40 zero bytes loads as null rather than throwing.
        File.WriteAllBytes(LicenseStore.StorePath, new byte[40]);
        Assert.Null(LicenseStore.TryLoad());
        LicenseStore.Clear();
        Assert.False(File.Exists(LicenseStore.StorePath));
    }
}
