using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using Jalmenex.STEditor.Editor.Errors;
using Jalmenex.STEditor.Infrastructure.Details;
using Jalmenex.STLanguage.Application.BoundaryObjects;
using StParser;

namespace Jalmenex.STEditor.Infrastructure.Adapters;

/// <summary>
/// Вкладка файла: редактор сверху, панель ошибок снизу, в разных строках одной сетки. Имена полей
/// <c>EditorView</c> и <c>_errorListView</c> главное окно читает по отражению.
/// </summary>
public sealed class HostedEditorView : UserControl
{
    private readonly EditorView EditorView;
    private readonly ErrorsListView _errorListView;

    public HostedEditorView(EditorView editorView, ErrorsListView errorListView)
    {
        EditorView = editorView;
        _errorListView = errorListView;
        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(160) });
        Grid.SetRow(_errorListView, 1);
        grid.Children.Add(EditorView);
        grid.Children.Add(_errorListView);
        Content = grid;
    }
}

/// <summary>
/// Ведущий открытого файла: текст редактора, модель вида с ошибками проверки ST (обновляются
/// после паузы в правке) и переход к строке и колонке.
/// </summary>
public sealed class EditorPresenter
{
    private readonly TextEditor _editor = new();
    private readonly DispatcherTimer _checkTimer = new() { Interval = TimeSpan.FromMilliseconds(400) };

    public EditorPresenter(string text)
    {
        _editor.Text = text;
        _editor.IsModified = false;
        EditorText = new EditorText(_editor);
        EditorViewModel.SetErrors(StChecker.Check(text));
        View = new HostedEditorView(new EditorView(_editor), new ErrorsListView()) { DataContext = EditorViewModel };

        _checkTimer.Tick += (_, _) =>
        {
            _checkTimer.Stop();
            EditorViewModel.SetErrors(StChecker.Check(_editor.Document.Text));
        };
        _editor.Document.TextChanged += (_, _) =>
        {
            _checkTimer.Stop();
            _checkTimer.Start();
            TextChanged?.Invoke();
        };
        _editor.TextArea.Caret.PositionChanged += (_, _) =>
            EditorViewModel.SetCaretLine(_editor.Document.GetLocation(_editor.CaretOffset).Line);
    }

    /// <summary>Текст изменён (правкой или заменой целиком).</summary>
    public event Action? TextChanged;

    public EditorText EditorText { get; }

    public EditorViewModel EditorViewModel { get; } = new();

    public HostedEditorView View { get; }

    public void NavigateTo(NavigationData target)
    {
        _editor.CaretOffset = _editor.Document.GetOffset(target.Line, target.Column);
        _editor.ScrollTo(target.Line, target.Column);
        _editor.TextArea.Focus();
    }

    public void Close() => _checkTimer.Stop();
}
