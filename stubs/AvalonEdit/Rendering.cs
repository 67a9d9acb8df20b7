// STAND-IN for ICSharpCode.AvalonEdit.Rendering (the AvalonEdit package is not served here).
// The stand-in editor has no renderer: background renderers are kept but never asked to draw,
// and no segment has on-screen rectangles.
using System.Windows;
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

public sealed class TextView
{
    internal TextView(TextDocument document) => Document = document;

    public TextDocument Document { get; }

    public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

    public void InvalidateLayer(KnownLayer layer)
    {
    }
}

public static class BackgroundGeometryBuilder
{
    public static IEnumerable<Rect> GetRectsForSegment(TextView textView, ISegment segment) => Array.Empty<Rect>();
}
