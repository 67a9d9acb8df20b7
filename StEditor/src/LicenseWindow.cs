/*
 * Activation dialog that shows the machine fingerprint from the licensing gateway. It lets the
 * user copy the fingerprint or open a request page that carries it. A licence can be entered as
 * pasted Base64, dropped as a file or text, or picked with a file dialog. Every attempt passes a
 * gateway return code to Finish, which closes with DialogResult true on 0 and otherwise shows the
 * matching message. Skip closes with DialogResult false.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace StEditor;

/// <summary>
/// Окно активации лицензии. Показывает отпечаток ПК и позволяет вставить код в Base64 или
/// принять лицензию из файла, перетянутого в окно или выбранного через обозреватель.
/// </summary>
public partial class LicenseWindow : Window
{
    public LicenseWindow()
    {
        InitializeComponent();
        // A null fingerprint means the protection component was not available, so a notice
        // replaces the value.
        FingerprintBox.Text = LicenseGateway.Fingerprint
            ?? "недоступен (не найден NativeGuard.dll)";

        // Reading Status loads the stored licence on first access. The banner appears for an
        // earlier failed activation, but not for the not-started value or for -1.
        var status = LicenseGateway.Status;
        if (status < 0 && status != int.MinValue && status != -1)
        {
            StatusText.Text = Describe(status) + " Файл license.dat остался рядом с программой.";
            StatusText.Visibility = Visibility.Visible;
        }
    }

    private void OnCopyFingerprint(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(FingerprintBox.Text);
        }
        catch (Exception)
        {
            // Буфер обмена недоступен — отпечаток можно скопировать из поля вручную.
        }
    }

    /// <summary>
    /// Открывает в браузере страницу заявки на лицензию с отпечатком ПК в ссылке.
    /// Адрес страницы можно переопределить переменной окружения.
    /// </summary>
    private void OnSendRequest(object sender, RoutedEventArgs e)
    {
        var fp = LicenseGateway.Fingerprint;
        // Only a fingerprint of exactly 64 hex digits goes into the link; null, blank or any other
        // text stops here.
        if (string.IsNullOrWhiteSpace(fp) || !Regex.IsMatch(fp, "^[0-9a-fA-F]{64}$"))
        {
            ShowStatus("Отпечаток ПК недоступен — ссылку на заявку сформировать нельзя.");
            return;
        }

        // An environment variable overrides the request page base; when it is unset or blank, the
        // built-in default is used.
        var landing = Environment.GetEnvironmentVariable("SYLARIA_LANDING_URL");
        if (string.IsNullOrWhiteSpace(landing)) landing = "https://www.landing.example/";

        // Trailing slashes are dropped before the path is appended, and the fingerprint is escaped
        // as a query value.
        var url = landing.Trim().TrimEnd('/') + "/activation?fp=" + Uri.EscapeDataString(fp);
        try
        {
            // UseShellExecute hands the URL to the shell so it opens in the default browser rather
            // than being run as a program.
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            ShowStatus("Не удалось открыть браузер: " + ex.Message);
        }
    }

    private void ShowStatus(string message)
    {
        StatusText.Text = message;
        StatusText.Visibility = Visibility.Visible;
    }

    private void OnDragOver(object sender, DragEventArgs e)
    {
        // Offers a copy effect only for files or Unicode text, so other dragged data shows the
        // no-drop cursor.
        e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ||
                   e.Data.GetDataPresent(DataFormats.UnicodeText)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
        e.Handled = true;
    }

    private void OnDrop(object sender, DragEventArgs e)
    {
        // Files win over text; only the first dropped file is tried, and its path is added to any
        // error message.
        if (e.Data.GetData(DataFormats.FileDrop) is string[] files && files.Length > 0)
        {
            Finish(LicenseGateway.ActivateFromFile(files[0]), files[0]);
            return;
        }

        if (e.Data.GetData(DataFormats.UnicodeText) is string text && !string.IsNullOrWhiteSpace(text))
        {
            // Dropped text is also put in the box, so the user can edit it and retry with
            // Activate.
            CodeBox.Text = text;
            Finish(LicenseGateway.ActivateFromBase64(text), null);
        }
    }

    private void OnBrowse(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Выберите файл лицензии",
            Filter = "Файл лицензии (license.dat)|license.dat;*.dat|Все файлы|*.*"
        };

        // Владелец диалога — это окно, чтобы диалог не ушёл за другие окна.
        if (dlg.ShowDialog(this) != true)
        {
            return;
        }

        Finish(LicenseGateway.ActivateFromFile(dlg.FileName), dlg.FileName);
    }

    private void OnActivate(object sender, RoutedEventArgs e)
    {
        var text = CodeBox.Text.Trim().Trim('"');
        // Box text that, after trimming spaces and quotes, is a rooted path shorter than 260
        // characters to an existing file is read as a file. Anything else goes to Base64 decoding
        // of the untrimmed text; the gateway keeps only Base64 alphabet characters.
        var rc = text.Length < 260 && Path.IsPathRooted(text) && File.Exists(text)
            ? LicenseGateway.ActivateFromFile(text)
            : LicenseGateway.ActivateFromBase64(CodeBox.Text);
        Finish(rc, null);
    }

    private void Finish(int rc, string? source)
    {
        if (rc == 0)
        {
            // DialogResult true tells the ShowDialog caller that the licence was accepted and
            // saved.
            DialogResult = true;
            Close();
            return;
        }

        StatusText.Text = Describe(rc) + (source != null ? " (" + source + ")" : "");
        StatusText.Visibility = Visibility.Visible;
    }

    /// <summary>Закрытие без ввода кода.</summary>
    private void OnSkip(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    /// <summary>
    /// Maps return codes from the gateway and the protection component to messages; any unlisted
    /// code is shown as a number.
    /// </summary>
    private static string Describe(int rc) => rc switch
    {
        -100 => "NativeGuard.dll не найден рядом с программой.",
        -1 => "Компонент защиты не инициализирован.",
        -2 => "Код не распознан: это не файл лицензии.",
        -3 => "Файл не найден или код повреждён.",
        -4 => "Лицензия подписана другим ключом.",
        -5 => "Не удалось прочитать отпечаток этого ПК.",
        -6 => "Лицензия привязана к другому компьютеру.",
        -7 => "Срок действия лицензии истёк или ещё не наступил.",
        -8 => "Блок данных лицензии повреждён.",
        -12 =>
            "Лицензия принята, но сохранить регистрацию в профиле Windows не удалось. Проверьте доступ к LocalAppData.",
        -13 =>
            "Обнаружен сдвиг системных часов назад — регистрация сброшена. Установите верные дату и время и активируйте заново.",
        _ => $"Ошибка активации (код {rc})."
    };

}
