/*
 * Sends every user-profile path in the tests to a fresh temporary folder before any test runs.
 * Parallel execution is disabled because the tests share those files.
 */
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StEditor.Tests;

internal static class TestEnvironment
{
    /// <summary>Профиль пользователя (LocalApplicationData) — во временной папке, до первого теста.</summary>
    public static readonly string DataHome = Path.Combine(Path.GetTempPath(), "steditor-tests-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The module initializer runs before any test code, so the first settings or session access
    /// already sees the redirected folder.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Path.Combine(DataHome, "OwenStEditor"));
        Directory.CreateDirectory(Path.Combine(DataHome, "JalmenexStEditor"));
        // On Unix, .NET resolves LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
    }

    public static string UserFile(params string[] parts) =>
        Path.Combine(new[] { Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) }.Concat(parts).ToArray());
}
