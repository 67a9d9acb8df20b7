using System.Windows;

namespace StEditor;

/// <summary>Запуск: загрузка лицензии, затем главное окно (путь в командной строке оно открывает само).</summary>
public partial class App : Application
{
    private void OnStartup(object sender, StartupEventArgs e)
    {
        LicenseGateway.Start();
        MainWindow = new MainWindow();
        MainWindow.Show();
    }
}
