// STAND-IN for ICSharpCode.AvalonEdit.Editing (the AvalonEdit package is not served here):
// the text area is a WPF TextBox, so clipboard and undo commands work on it as they are.
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing;

public class TextArea : TextBox
{
    public TextArea()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        HorizontalScrollBarVisibility = ScrollBarVisibility.Auto;
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // Как в AvalonEdit, выделение видно и без фокуса (например, пока открыт поиск).
        IsInactiveSelectionHighlightEnabled = true;
        TextView = new TextView(this);
        Caret = new Caret(this);
    }

    public Caret Caret { get; }

    public TextView TextView { get; }

    public Brush? SelectionForeground { get; set; }
}

public sealed class Caret
{
    private int _offset;

    internal Caret(TextBox box)
    {
        box.SelectionChanged += (_, _) =>
        {
            if (box.CaretIndex == _offset) return;
            _offset = box.CaretIndex;
            PositionChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? PositionChanged;
}
