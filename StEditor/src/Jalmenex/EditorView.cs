using System.ComponentModel;
using System.Windows.Controls;
using ICSharpCode.AvalonEdit;
using StParser;

namespace Jalmenex.STEditor.Infrastructure.Details;

/// <summary>Вид редактора одного файла.</summary>
public sealed class EditorView : UserControl
{
    // Имя поля читает по отражению главное окно (MainWindow.FindEditor).
    private readonly TextEditor Editor;

    public EditorView(TextEditor editor)
    {
        Editor = editor;
        Content = Editor;
    }
}

/// <summary>Текст редактора для ведущего: чтение и замена целиком.</summary>
public sealed class EditorText
{
    private readonly TextEditor _editor;

    internal EditorText(TextEditor editor) => _editor = editor;

    public string Text
    {
        get => _editor.Document.Text;
        set => _editor.Document.Text = value;
    }
}

/// <summary>
/// Модель вида файла: ошибки проверки ST и их фильтр для панели ошибок. Имена
/// <c>CurrentErrorsCountMessage</c>, <c>TotalErrorsCount</c> и <c>SelectedFilteringIndex</c>
/// главное окно ищет по отражению.
/// </summary>
public sealed class EditorViewModel : INotifyPropertyChanged
{
    private IReadOnlyList<SyntaxError> _errors = Array.Empty<SyntaxError>();
    private int _selectedFilteringIndex;
    private int _caretLine = 1;

    public event PropertyChangedEventHandler? PropertyChanged;

    public IReadOnlyList<SyntaxError> Errors => _errors;

    /// <summary>Фильтр: 0 — все ошибки, 1 — ошибки в строке курсора.</summary>
    public IReadOnlyList<SyntaxError> VisibleErrors =>
        _selectedFilteringIndex == 1 ? _errors.Where(e => e.Line == _caretLine).ToList() : _errors;

    public string CurrentErrorsCountMessage => _errors.Count == 0 ? "Ошибок нет" : $"Ошибок: {_errors.Count}";

    public int SelectedFilteringIndex
    {
        get => _selectedFilteringIndex;
        set
        {
            if (_selectedFilteringIndex == value) return;
            _selectedFilteringIndex = value;
            Notify(nameof(SelectedFilteringIndex));
            Notify(nameof(VisibleErrors));
        }
    }

    private int TotalErrorsCount => _errors.Count;

    internal void SetErrors(IReadOnlyList<SyntaxError> errors)
    {
        _errors = errors;
        Notify(nameof(Errors));
        Notify(nameof(VisibleErrors));
        Notify(nameof(CurrentErrorsCountMessage));
        Notify(nameof(TotalErrorsCount));
    }

    internal void SetCaretLine(int line)
    {
        if (_caretLine == line) return;
        _caretLine = line;
        if (_selectedFilteringIndex == 1) Notify(nameof(VisibleErrors));
    }

    private void Notify(string property) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
}
