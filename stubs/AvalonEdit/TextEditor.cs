// STAND-IN for ICSharpCode.AvalonEdit.TextEditor (the AvalonEdit package is not served here):
// a TextBox-based editor with the members StEditor calls. Syntax highlighting is kept but not drawn;
// background renderers are drawn on a layer over the text.
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;

namespace ICSharpCode.AvalonEdit;

public class TextEditor : ContentControl
{
    public TextEditor()
    {
        TextArea = new TextArea();
        Document = TextArea.TextView.Document;
        TextArea.SetBinding(BackgroundProperty, new Binding(nameof(Background)) { Source = this });
        TextArea.SetBinding(ForegroundProperty, new Binding(nameof(Foreground)) { Source = this });
        FontFamily = new FontFamily("Consolas");
        Content = new Grid { Children = { TextArea, TextArea.TextView } };
        Document.TextChanged += (_, _) => IsModified = true;
    }

    public TextArea TextArea { get; }

    public TextDocument Document { get; }

    /// <summary>Весь текст: курсор в начало, история отмены очищается, как у AvalonEdit.</summary>
    public string Text
    {
        get => Document.Text;
        set
        {
            Document.Text = value;
            TextArea.IsUndoEnabled = false;
            TextArea.IsUndoEnabled = true;
        }
    }

    public bool IsModified { get; set; }

    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public bool IsReadOnly
    {
        get => TextArea.IsReadOnly;
        set => TextArea.IsReadOnly = value;
    }

    public int CaretOffset
    {
        get => TextArea.CaretIndex;
        set => TextArea.CaretIndex = value;
    }

    public int SelectionStart => TextArea.SelectionStart;

    public int SelectionLength => TextArea.SelectionLength;

    public string SelectedText => TextArea.SelectedText;

    public bool CanUndo => TextArea.CanUndo;

    public bool CanRedo => TextArea.CanRedo;

    public void Select(int start, int length) => TextArea.Select(start, length);

    public void ScrollTo(int line, int column) => TextArea.ScrollToLine(Math.Max(0, Math.Min(line - 1, TextArea.LineCount - 1)));

    public void Undo() => TextArea.Undo();

    public void Redo() => TextArea.Redo();
}
