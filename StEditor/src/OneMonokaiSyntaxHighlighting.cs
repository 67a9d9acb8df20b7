using System.Xml;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Highlighting.Xshd;

namespace StEditor;

/// <summary>Подсветка ST в цветах One Monokai для тёмной темы (встроенный ресурс .xshd).</summary>
internal static class OneMonokaiSyntaxHighlighting
{
    private const string ResourceName = "StEditor.Highlighting.OneMonokai.xshd";

    /// <summary>Определение подсветки или <c>null</c>, если ресурс не загрузился.</summary>
    public static IHighlightingDefinition? Create()
    {
        try
        {
            using var stream = typeof(OneMonokaiSyntaxHighlighting).Assembly.GetManifestResourceStream(ResourceName);
            if (stream == null)
            {
                return null;
            }

            using var reader = XmlReader.Create(stream);
            return HighlightingLoader.Load(reader, HighlightingManager.Instance);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
