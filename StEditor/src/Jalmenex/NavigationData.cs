namespace Jalmenex.STLanguage.Application.BoundaryObjects;

/// <summary>Место перехода в редакторе: строка и колонка с 1.</summary>
public sealed class NavigationData
{
    private NavigationData(int line, int column)
    {
        Line = line;
        Column = column;
    }

    public int Line { get; }

    public int Column { get; }

    public static NavigationData FromCaretPosition(int line, int column) => new(line, column);
}
