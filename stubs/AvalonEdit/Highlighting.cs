// STAND-IN for ICSharpCode.AvalonEdit.Highlighting (the AvalonEdit package is not served here):
// the .xshd loader checks the definition and keeps its name; the stand-in editor draws no colours.
using System.Xml;

namespace ICSharpCode.AvalonEdit.Highlighting
{
    public interface IHighlightingDefinition
    {
        string Name { get; }
    }

    public interface IHighlightingDefinitionReferenceResolver
    {
    }

    public sealed class HighlightingManager : IHighlightingDefinitionReferenceResolver
    {
        public static HighlightingManager Instance { get; } = new();
    }

    internal sealed record HighlightingDefinition(string Name) : IHighlightingDefinition;
}

namespace ICSharpCode.AvalonEdit.Highlighting.Xshd
{
    public static class HighlightingLoader
    {
        private const string Namespace = "http://icsharpcode.net/sharpdevelop/syntaxdefinition/2008";

        public static IHighlightingDefinition Load(XmlReader reader, IHighlightingDefinitionReferenceResolver? resolver)
        {
            var document = new XmlDocument();
            document.Load(reader);
            var root = document.DocumentElement;
            if (root == null || root.LocalName != "SyntaxDefinition" || root.NamespaceURI != Namespace)
                throw new XmlException("Not an .xshd syntax definition.");
            return new HighlightingDefinition(root.GetAttribute("name"));
        }
    }
}
