// STAND-IN for the ST language checker behind EditorViewModel.Errors (namespace StParser): a real
// Structured Text compiler would outgrow its callers. This one only pairs block keywords and
// reports, with line and column, blocks left unclosed and END_ keywords that close nothing.
using System.Text.RegularExpressions;

namespace StParser;

/// <summary>Ошибка проверки ST: строка и колонка с 1.</summary>
public sealed record SyntaxError(int Line, int Column, string Message);

public static class StChecker
{
    private static readonly Dictionary<string, string> Closers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["IF"] = "END_IF", ["CASE"] = "END_CASE", ["FOR"] = "END_FOR", ["WHILE"] = "END_WHILE",
        ["REPEAT"] = "END_REPEAT", ["VAR"] = "END_VAR", ["VAR_INPUT"] = "END_VAR", ["VAR_OUTPUT"] = "END_VAR",
        ["VAR_IN_OUT"] = "END_VAR", ["VAR_GLOBAL"] = "END_VAR", ["VAR_TEMP"] = "END_VAR", ["VAR_EXTERNAL"] = "END_VAR",
        ["FUNCTION"] = "END_FUNCTION", ["FUNCTION_BLOCK"] = "END_FUNCTION_BLOCK", ["PROGRAM"] = "END_PROGRAM",
        ["STRUCT"] = "END_STRUCT", ["TYPE"] = "END_TYPE"
    };

    // Комментарии и строки пропускаются; слова — идентификаторы, не стоящие после точки (t.Q).
    private static readonly Regex Tokens = new(@"\(\*[\s\S]*?(\*\)|$)|//[^\n]*|'[^']*'?|""[^""]*""?|(?<![.\w])[A-Za-z_]\w*");

    public static IReadOnlyList<SyntaxError> Check(string text)
    {
        var errors = new List<SyntaxError>();
        var open = new List<(string Word, int Offset)>();
        foreach (Match token in Tokens.Matches(text))
        {
            var word = token.Value;
            if (Closers.ContainsKey(word))
            {
                open.Add((word.ToUpperInvariant(), token.Index));
                continue;
            }

            if (!word.StartsWith("END_", StringComparison.OrdinalIgnoreCase)) continue;
            var index = open.FindLastIndex(o => Closers[o.Word].Equals(word, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
            {
                errors.Add(At(text, token.Index, $"{word.ToUpperInvariant()} не закрывает ни одного блока"));
                continue;
            }

            // Блоки, открытые внутри закрываемого, остались без своего END_.
            for (var i = open.Count - 1; i > index; i--) errors.Add(Unclosed(text, open[i]));
            open.RemoveRange(index, open.Count - index);
        }

        errors.AddRange(open.Select(o => Unclosed(text, o)));
        return errors.OrderBy(e => e.Line).ThenBy(e => e.Column).ToList();
    }

    private static SyntaxError Unclosed(string text, (string Word, int Offset) block) =>
        At(text, block.Offset, $"Блок {block.Word} не закрыт: нет {Closers[block.Word]}");

    private static SyntaxError At(string text, int offset, string message)
    {
        var lineStart = offset == 0 ? 0 : text.LastIndexOf('\n', offset - 1) + 1;
        return new SyntaxError(1 + text.AsSpan(0, lineStart).Count('\n'), offset - lineStart + 1, message);
    }
}
