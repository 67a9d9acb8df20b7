using System.IO;

namespace StEditor;

/// <summary>
/// Защита от перевода часов назад: хранит самое позднее время, виденное программой, в профиле
/// пользователя рядом с license.dat. Если текущее время раньше сохранённого — часы переведены назад.
/// </summary>
public static class ClockGuard
{
    /// <summary>Последняя проверка обнаружила сдвиг часов назад.</summary>
    public static bool RollbackDetected { get; private set; }

    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalmenexStEditor", "clock.dat");

    /// <summary>
    /// Сверяет часы с сохранённым временем и сдвигает его вперёд. Возвращает <c>false</c>, если
    /// часы ушли назад дальше самого позднего виденного времени; сохранённое время тогда не меняется.
    /// </summary>
    public static bool VerifyAndAdvance()
    {
        var now = DateTime.UtcNow.Ticks;
        long latest = 0;
        try
        {
            // Нечитаемый файл считается пустым: TryParse оставляет 0.
            if (File.Exists(FilePath)) long.TryParse(File.ReadAllText(FilePath).Trim(), out latest);
        }
        catch (Exception)
        {
        }

        RollbackDetected = now < latest;
        if (RollbackDetected)
        {
            return false;
        }

        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, now.ToString());
        }
        catch (Exception)
        {
            // Не удалось записать — проверка в следующий раз опирается на прежнее значение.
        }

        return true;
    }
}
