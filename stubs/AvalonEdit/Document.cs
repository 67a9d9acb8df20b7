// STAND-IN for ICSharpCode.AvalonEdit.Document (the AvalonEdit package is not served here):
// the document is the text of the stand-in editor's TextBox.
using System.Windows.Controls;

namespace ICSharpCode.AvalonEdit.Document;

public interface ISegment
{
    int Offset { get; }

    int Length { get; }
}

public class TextSegment : ISegment
{
    public int StartOffset { get; set; }

    public int Length { get; set; }

    int ISegment.Offset => StartOffset;
}

public readonly record struct TextLocation(int Line, int Column);

public sealed class TextDocument
{
    private readonly TextBox _box;

    internal TextDocument(TextBox box)
    {
        _box = box;
        _box.TextChanged += (_, _) => TextChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? TextChanged;

    public string Text
    {
        get => _box.Text;
        set
        {
            // Через Replace замена всего текста остаётся в истории отмены; курсор — в начало.
            Replace(0, TextLength, value ?? "");
            _box.Select(0, 0);
        }
    }

    public int TextLength => _box.Text.Length;

    public void Replace(int offset, int length, string text)
    {
        _box.Select(offset, length);
        _box.SelectedText = text;
        _box.Select(offset + text.Length, 0);
    }

    public IDisposable RunUpdate()
    {
        _box.BeginChange();
        return new Update(_box);
    }

    /// <summary>Строка и колонка (с 1) для смещения в тексте.</summary>
    public TextLocation GetLocation(int offset)
    {
        var text = _box.Text;
        offset = Math.Clamp(offset, 0, text.Length);
        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        return new TextLocation(1 + text.AsSpan(0, lineStart).Count('\n'), offset - lineStart + 1);
    }

    /// <summary>Смещение для строки и колонки (с 1); выход за пределы прижимается к тексту.</summary>
    public int GetOffset(int line, int column)
    {
        var text = _box.Text;
        var offset = 0;
        for (var current = 1; current < line; current++)
        {
            var next = text.IndexOf('\n', offset);
            if (next < 0) return text.Length;
            offset = next + 1;
        }

        var lineEnd = text.IndexOf('\n', offset);
        return Math.Min(offset + Math.Max(0, column - 1), lineEnd < 0 ? text.Length : lineEnd);
    }

    private sealed class Update(TextBox box) : IDisposable
    {
        public void Dispose() => box.EndChange();
    }
}
