using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace StEditor;

/// <summary>
/// Демо-лимит вызовов ИИ без лицензии: <see cref="Limit"/> вызовов на пользователя, счётчик
/// хранится в профиле (DPAPI) и переживает перезапуск. Нечитаемый счётчик считается исчерпанным.
/// </summary>
public static class DemoUsage
{
    public const int Limit = 5;

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("st-editor/demo-usage/v1");

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalmenexStEditor", "demo.dat");

    /// <summary>Сколько вызовов осталось.</summary>
    public static int Remaining => Math.Max(0, Limit - ReadUsed());

    /// <summary>
    /// Расходует одну попытку. <c>false</c> — лимит исчерпан или расход не удалось записать.
    /// </summary>
    public static bool TryConsume()
    {
        var used = ReadUsed();
        if (used >= Limit)
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var data = ProtectedData.Protect(Encoding.UTF8.GetBytes((used + 1).ToString()), Entropy, DataProtectionScope.CurrentUser);
            File.WriteAllBytes(FilePath, data);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private static int ReadUsed()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return 0;
            }

            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy, DataProtectionScope.CurrentUser);
            return int.TryParse(Encoding.UTF8.GetString(bytes), out var used) && used >= 0 ? used : Limit;
        }
        catch (Exception)
        {
            return Limit;
        }
    }
}
