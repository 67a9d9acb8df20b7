using System.Windows;

namespace StEditor;

/// <summary>Выбор в окне «Сохранить изменения?»; закрытие окна без выбора — отмена.</summary>
public enum SavePromptResult
{
    Cancel,
    Save,
    SaveAs,
    Discard
}

/// <summary>Вопрос о сохранении изменённого файла перед закрытием, открытием или выходом.</summary>
public partial class SavePromptDialog : Window
{
    public SavePromptDialog(Window owner, string message)
    {
        InitializeComponent();
        Owner = owner;
        MessageText.Text = message;
    }

    public SavePromptResult Result { get; private set; } = SavePromptResult.Cancel;

    private void OnSaveClick(object sender, RoutedEventArgs e) => Choose(SavePromptResult.Save);

    private void OnSaveAsClick(object sender, RoutedEventArgs e) => Choose(SavePromptResult.SaveAs);

    private void OnDiscardClick(object sender, RoutedEventArgs e) => Choose(SavePromptResult.Discard);

    private void Choose(SavePromptResult result)
    {
        Result = result;
        DialogResult = true;
    }
}
