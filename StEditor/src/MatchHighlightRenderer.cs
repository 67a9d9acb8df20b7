using System.Windows.Media;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace StEditor;

/// <summary>
/// Подсветка всех вхождений строки поиска или выделенного слова в редакторе. При смене выделения
/// просит главное окно заново выбрать, что подсвечивать.
/// </summary>
internal sealed class MatchHighlightRenderer : IBackgroundRenderer, IDisposable
{
    // Не больше стольких вхождений за отрисовку, как и у «Заменить все».
    private const int MaxMatches = 5000;

    private static readonly Brush MatchBrush = CreateBrush();

    private readonly TextEditor _editor;
    private readonly Action<TextEditor> _applyHighlight;
    private string? _term;
    private bool _caseSensitive;

    public MatchHighlightRenderer(TextEditor editor, Action<TextEditor> applyHighlight)
    {
        _editor = editor;
        _applyHighlight = applyHighlight;
        _editor.TextArea.SelectionChanged += OnSelectionChanged;
    }

    /// <summary>
    /// SetTerm invalidates this same layer, so changing it here also changes what gets repainted.
    /// </summary>
    public KnownLayer Layer => KnownLayer.Selection;

    /// <summary>Задаёт подсвечиваемую строку; null или "" — без подсветки.</summary>
    public void SetTerm(string? term, bool caseSensitive)
    {
        // An unchanged term and case flag leave the layer alone and avoid a repaint.
        if (_term == term && _caseSensitive == caseSensitive) return;
        _term = term;
        _caseSensitive = caseSensitive;
        _editor.TextArea.TextView.InvalidateLayer(Layer);
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        var text = textView.Document?.Text;
        // An empty term would match at every offset without moving forward, so it draws nothing.
        if (string.IsNullOrEmpty(_term) || string.IsNullOrEmpty(text)) return;
        var comparison = _caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var index = text.IndexOf(_term, comparison);
        // The whole document is searched on each draw, not just the visible lines, hence the cap.
        for (var count = 0; index >= 0 && count < MaxMatches; count++)
        {
            var match = new TextSegment { StartOffset = index, Length = _term.Length };
            foreach (var rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, match))
                drawingContext.DrawRoundedRectangle(MatchBrush, null, rect, 2, 2);
            // The search resumes after the match, so overlaps are skipped: "aa" in "aaa" is found
            // once, at 0.
            index = text.IndexOf(_term, index + _term.Length, comparison);
        }
    }

    /// <summary>
    /// Unsubscribing stops the callback from reaching the main window after disposal.
    /// </summary>
    public void Dispose() => _editor.TextArea.SelectionChanged -= OnSelectionChanged;

    private void OnSelectionChanged(object? sender, EventArgs e) => _applyHighlight(_editor);

    private static Brush CreateBrush()
    {
        var brush = new SolidColorBrush(Color.FromArgb(0x70, 0xE5, 0xC0, 0x7B));
        // Frozen, so the one static brush can be shared by every editor and read from any thread.
        brush.Freeze();
        return brush;
    }
}
