using System;
using System.IO;
using System.Text;
using StEditor.Licensing;

namespace StEditor;

/// <summary>
/// Единственная точка входа приложения к лицензированию: загружает подписанную лицензию при старте,
/// даёт отпечаток для заявки и принимает новую лицензию (файл или текст) от пользователя.
/// <para>
/// Потребители ничего не знают о DPAPI и проверке подписи — они лишь читают
/// <see cref="Status"/>/<see cref="Activated"/> и вызывают методы этого класса.
/// </para>
/// </summary>
public static class LicenseGateway
{
    /// <summary>Код статуса: <c>int.MinValue</c> до <see cref="Start"/>; 0 — активирована;
    /// <c>-1</c> — сохранённой лицензии нет.</summary>
    private static int _status = int.MinValue;

    /// <summary>Аппаратный отпечаток этого ПК — передаётся на бэкенд для выдачи лицензии.
    /// <c>null</c>, если системный код защиты недоступен (нет NativeGuard.dll).</summary>
    public static string? Fingerprint { get; private set; }

    /// <summary>Статус последней активации; 0 — успех. Загружает лицензию при первом обращении.</summary>
    public static int Status
    {
        get
        {
            EnsureStarted();
            return _status;
        }
    }

    /// <summary>Лицензия активна: работать можно без ограничений.</summary>
    public static bool Activated => Status == 0;

    /// <summary>Загружает лицензию при старте.</summary>
    public static void Start()
    {
        // Start runs only once; any status other than int.MinValue, including failure codes,
        // prevents a second load.
        if (_status != int.MinValue)
        {
            return;
        }

        // Without the guard component, no fingerprint and no clock check are possible, so the
        // status is -100 and nothing else is read.
        if (!LicenseGuard.Available)
        {
            _status = -100;
            Fingerprint = null;
            return;
        }

        Fingerprint = LicenseGuard.Fingerprint();

        // Сдвиг системных часов назад сбрасывает регистрацию до попытки активировать лицензию.
        if (!ClockGuard.VerifyAndAdvance())
        {
            // И DPAPI-профиль, и запасная копия на диске гасятся одновременно, иначе регистрация
            // восстановилась бы на следующем запуске.
            LicenseStore.ResetRegistration();
            DeleteSideBySide();
            _status = -13;
            return;
        }

        // After a reset, neither the profile copy nor license.dat is read, so a registration that
        // has been reset cannot come back from the side-by-side file.
        var reset = LicenseStore.IsRegistrationReset;
        var stored = reset ? null : LicenseStore.TryLoad();
        // The side-by-side file is read only when the profile holds nothing; if the profile's
        // licence is present but fails activation, the file is not tried.
        var fallback = stored == null && !reset ? LoadSideBySide() : null;
        stored ??= fallback;
        _status = stored == null ? -1 : LicenseGuard.Activate(stored);

        if (_status == 0)
        {
            // Лицензию, взятую из копии рядом с программой, надо закрепить в профиле DPAPI.
            // Если сохранить её не удалось, активация не считается состоявшейся.
            if (fallback != null && !LicenseStore.TrySave(stored!))
            {
                _status = -12;
                return;
            }

            // Профиль теперь несёт лицензию сам; лежащая рядом копия удаляется
            // только после успешного закрепления.
            DeleteSideBySide();
        }
    }

    /// <summary>
    /// Принимает бинарную (<c>STL1</c>) подписанную лицензию — например, полученную из файла.
    /// При успехе сохраняет её и возвращает 0; иначе отрицательный код ошибки.
    /// </summary>
    public static int Activate(byte[] license)
    {
        // Лицензия принимается только при исправных часах, иначе регистрация прошла бы вопреки сдвигу.
        if (ClockGuard.RollbackDetected)
        {
            return -13;
        }

        if (license == null || license.Length == 0)
        {
            return -2;
        }

        var rc = LicenseGuard.Activate(license);

        // The status changes only after the save has succeeded or the activation has failed; -12
        // means the licence was valid but could not be saved.
        if (rc == 0)
        {
            // Без успешного закрепления в профиле лицензия не считается введённой — см. Start().
            if (!LicenseStore.TrySave(license))
            {
                _status = -12;
                return _status;
            }

            // Лицензия уже в профиле DPAPI; копия рядом с программой больше не нужна.
            DeleteSideBySide();
            _status = 0;
            return 0;
        }

        _status = rc;
        return rc;
    }

    /// <summary>Сбрасывает регистрацию, сохранённую в профиле пользователя.
    /// Возвращает <c>true</c> после успешного сброса.</summary>
    public static bool ResetRegistration() => LicenseStore.ResetRegistration();

    /// <summary>
    /// Обёртка над <see cref="Activate"/> для текстового ввода в панели лицензии: декодирует Base64
    /// без учёта пробелов и переносов строк. Для пустого ввода возвращает <c>-2</c>,
    /// при ошибке декодирования — <c>-3</c>.
    /// </summary>
    public static int ActivateFromBase64(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return -2;
        }

        try
        {
            // Кавычки, пробелы и переносы строк рвут Base64 — оставляем только символы его алфавита.
            var clean = new StringBuilder(text.Length);
            foreach (var c in text)
            {
                // The alphabet is standard Base64; URL-safe '-' and '_' are dropped along with
                // quotes and whitespace.
                if (c is ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9')
                    or '+' or '/' or '='))
                {
                    clean.Append(c);
                }
            }

            // Fewer than 32 remaining Base64 characters (under 24 bytes) is reported as a decode
            // error, not passed on for activation.
            if (clean.Length < 32)
            {
                return -3;
            }

            var bytes = Convert.FromBase64String(clean.ToString());
            return Activate(bytes);
        }
        catch (FormatException)
        {
            return -3;
        }
    }

    /// <summary>
    /// Принимает подписанную лицензию из файла: перетаскивание файла или полный путь (копия из
    /// Проводника обёрнута в кавычки — они обрезаются). Бинарный файл (MAGIC STL1) или файл с Base64
    /// разбираются автоматически. Для пустого пути возвращает <c>-2</c>, для нечитаемого или
    /// не найденного файла — <c>-3</c>.
    /// </summary>
    public static int ActivateFromFile(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return -2;
        }

        try
        {
            // Surrounding whitespace is trimmed first and then quotes, so a quoted path copied
            // with trailing spaces still resolves.
            var cleaned = path.Trim().Trim('"');
            if (!File.Exists(cleaned))
            {
                return -3;   // Путь указан, а файла нет.
            }

            var bytes = File.ReadAllBytes(cleaned);

            // MAGIC "STL1" = 53 54 4C 31 — бинарный файл лицензии, обрабатываем сразу.
            if (bytes.Length >= 4 && bytes[0] == 0x53 && bytes[1] == 0x54 && bytes[2] == 0x4C && bytes[3] == 0x31)
            {
                return Activate(bytes);
            }

            // A file that is not binary is read as UTF-8 text and goes through the same Base64
            // cleanup as pasted input.
            return ActivateFromBase64(Encoding.UTF8.GetString(bytes));
        }
        catch (Exception)
        {
            return -3;
        }
    }

    /// <summary>
    /// This lets Status and Activated trigger the load lazily when Start was not called explicitly.
    /// </summary>
    private static void EnsureStarted()
    {
        if (_status == int.MinValue)
        {
            Start();
        }
    }

    /// <summary>
    /// Лицензия, лежащая рядом с программой (<c>license.dat</c>), или <c>null</c>, если её нет.
    /// </summary>
    private static byte[]? LoadSideBySide()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "license.dat");
            return File.Exists(path) ? File.ReadAllBytes(path) : null;
        }
        catch (Exception)
        {
            // Файл может быть занят или нечитаем — он лишь необязательный источник, не причина не запускаться.
            return null;
        }
    }

    /// <summary>
    /// Снимает атрибут «только для чтения», если он есть, и удаляет копию рядом с программой.
    /// Возвращает <c>true</c>, если файла больше нет.
    /// </summary>
    private static bool DeleteSideBySide()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "license.dat");
            if (!File.Exists(path))
            {
                return true;
            }

            var attributes = File.GetAttributes(path);
            if ((attributes & FileAttributes.ReadOnly) != 0)
            {
                File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
            }

            File.Delete(path);
            return !File.Exists(path);
        }
        catch (Exception)
        {
            return false;
        }
    }
}
