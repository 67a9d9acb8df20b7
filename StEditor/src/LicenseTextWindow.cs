/*
 * Shows the licence agreement stored as an embedded resource, building a flow document each time
 * the window loads. The text is split into paragraphs at blank lines. Paragraphs that begin with
 * selected clause numbers get a background highlight. If the resource cannot be read, one fallback
 * paragraph is shown instead.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace StEditor;

/// <summary>
/// Окно с текстом лицензионного соглашения.
/// </summary>
public partial class LicenseTextWindow : Window
{
    /// <summary>
    /// Must match the namespace-qualified name of the embedded file, otherwise loading falls to the
    /// fallback paragraph.
    /// </summary>
    private const string LicenseResourceName = "StEditor.Licenses.JalmenexEula.txt";

    // Пункты соглашения (3.3 и 4.1–4.3), которые выделяются цветом.
    private static readonly Regex HighlightedClause =
        new(@"^(3\.3|4\.1|4\.2|4\.3)\.", RegexOptions.Compiled);

    /// <summary>
    /// A single static brush is shared by every highlighted paragraph in all instances of the
    /// window.
    /// </summary>
    private static readonly Brush HighlightBrush =
        new SolidColorBrush(Color.FromRgb(0xFF, 0xF1, 0xB8));

    public LicenseTextWindow()
    {
        InitializeComponent();
        Loaded += (_, _) => LoadText();
    }

    private void LoadText()
    {
        var document = new FlowDocument
        {
            PagePadding = new Thickness(16),
            FontFamily = new FontFamily("Segoe UI"),
            FontSize = 13.5
        };

        string text;
        try
        {
            var assembly = typeof(LicenseTextWindow).Assembly;
            // A missing resource yields null, which is turned into an exception so the catch shows
            // the same fallback as a read error.
            using var stream = assembly.GetManifestResourceStream(LicenseResourceName)
                ?? throw new InvalidOperationException("Встроенный текст лицензии не найден.");
            using var reader = new StreamReader(stream);
            text = reader.ReadToEnd();
        }
        catch (Exception)
        {
            document.Blocks.Add(new Paragraph(new Run(
                "Не удалось загрузить встроенный текст лицензии JALMENEX. " +
                "Полный текст доступен на сайте jalmenex.ru, раздел «Лицензионные соглашения».")));
            Viewer.Document = document;
            return;
        }

        // Splits on blank lines that may hold whitespace and use CRLF or LF; for example, "a\r\n
        // \r\nb" gives "a" and "b". TrimEnd keeps trailing blank lines from adding empty parts.
        var paragraphs = Regex.Split(text.TrimEnd(), @"\r?\n\s*\r?\n");
        foreach (var raw in paragraphs)
        {
            var block = raw.Trim();
            if (block.Length == 0)
            {
                continue;
            }

            var paragraph = new Paragraph(new Run(block))
            {
                Margin = new Thickness(0, 0, 0, 8)
            };

            // The pattern is anchored at the block start and needs a dot right after the number,
            // so "4.1." matches but "4.10." does not.
            if (HighlightedClause.IsMatch(block))
            {
                paragraph.Background = HighlightBrush;
            }

            document.Blocks.Add(paragraph);
        }

        Viewer.Document = document;
    }
}
