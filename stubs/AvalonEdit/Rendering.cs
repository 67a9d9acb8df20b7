// STAND-IN for ICSharpCode.AvalonEdit.Rendering (the AvalonEdit package is not served here).
// The text view is a layer over the stand-in editor's TextBox: it draws the background renderers
// in the order added and is redrawn when the text scrolls or changes. Segment rectangles come
// from the TextBox's character rectangles.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;

namespace ICSharpCode.AvalonEdit.Rendering;

public enum KnownLayer
{
    Background,
    Selection,
    Text,
    Caret
}

public interface IBackgroundRenderer
{
    KnownLayer Layer { get; }

    void Draw(TextView textView, DrawingContext drawingContext);
}

public sealed class TextView : FrameworkElement
{
    internal TextView(TextBox box)
    {
        Box = box;
        Document = new TextDocument(box);
        IsHitTestVisible = false;
        ClipToBounds = true;
        box.TextChanged += (_, _) => InvalidateVisual();
        box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) => InvalidateVisual()));
    }

    internal TextBox Box { get; }

    public TextDocument Document { get; }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

    public void InvalidateLayer(KnownLayer layer) => InvalidateVisual();

    protected override void OnRender(DrawingContext drawingContext)
    {
        foreach (var renderer in BackgroundRenderers.ToList())
            renderer.Draw(this, drawingContext);
    }
}

public static class BackgroundGeometryBuilder
{
    /// <summary>Прямоугольники отрезка на экране, по одному на каждую видимую строку, которую он задевает.</summary>
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment)
    {
        var box = textView.Box;
        var end = segment.Offset + segment.Length;
        var last = box.GetLastVisibleLineIndex();
        if (segment.Length <= 0 || last < 0 || end > box.Text.Length) yield break;
        var first = Math.Max(box.GetFirstVisibleLineIndex(), box.GetLineIndexFromCharacterIndex(segment.Offset));
        for (var line = first; line <= last; line++)
        {
            var lineStart = box.GetCharacterIndexFromLineIndex(line);
            if (lineStart >= end) yield break;
            var from = Math.Max(segment.Offset, lineStart);
            var to = Math.Min(end, lineStart + box.GetLineLength(line));
            if (to <= from) continue;
            var left = box.GetRectFromCharacterIndex(from);
            var right = box.GetRectFromCharacterIndex(to - 1, true);
            if (!left.IsEmpty && !right.IsEmpty) yield return Rect.Union(left, right);
        }
    }
}
