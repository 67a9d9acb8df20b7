using System.Windows;

namespace StEditor;

/// <summary>
/// Окно «О программе»: версия, состояние лицензии, текст соглашения и сброс регистрации на этом ПК.
/// </summary>
public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
        VersionText.Text = "Версия " + UpdateChecker.CurrentVersion;
        LicenseStateText.Text = LicenseGateway.Activated
            ? "Лицензия активирована."
            : $"Демо-версия: осталось вызовов ИИ — {DemoUsage.Remaining} из {DemoUsage.Limit}.";
        // Сбрасывать можно только действующую регистрацию.
        ResetButton.IsEnabled = LicenseGateway.Activated;
    }

    private void OnLicenseTextClick(object sender, RoutedEventArgs e)
    {
        new LicenseTextWindow { Owner = this }.ShowDialog();
    }

    /// <summary>
    /// Сначала спрашивает о несохранённых файлах, затем сбрасывает регистрацию и закрывает программу.
    /// </summary>
    private void OnResetRegistrationClick(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
                "Сбросить регистрацию на этом компьютере? Программа будет закрыта, лицензию придётся активировать заново.",
                "Сброс регистрации", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }

        var main = Owner as MainWindow;
        if (main != null && !main.ConfirmCloseForRegistrationReset())
        {
            return;
        }

        if (!LicenseGateway.ResetRegistration())
        {
            MessageBox.Show(this, "Не удалось сбросить регистрацию. Проверьте доступ к LocalAppData.",
                "Сброс регистрации", MessageBoxButton.OK, MessageBoxImage.Error);
            return;
        }

        MessageBox.Show(this, "Регистрация сброшена. Программа будет закрыта.",
            "Сброс регистрации", MessageBoxButton.OK, MessageBoxImage.Information);
        Close();
        // Главное окно закрывается после выхода из модального окна.
        if (main != null) Dispatcher.BeginInvoke(main.CloseForRegistrationReset);
    }
}
