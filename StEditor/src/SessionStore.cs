using System.IO;
using System.Text.Json;

namespace StEditor;

/// <summary>Открытый файл сессии и позиция курсора в нём (строка и колонка с 1).</summary>
public sealed class SessionFile
{
    public string Path { get; set; } = "";
    public int Line { get; set; } = 1;
    public int Column { get; set; } = 1;
}

/// <summary>Рабочий набор для следующего запуска: вкладки, активная вкладка, задание и переписка.</summary>
public sealed class SessionState
{
    public List<SessionFile> Files { get; set; } = new();
    public int ActiveIndex { get; set; } = -1;
    public string? TaskText { get; set; }
    public List<ChatMessage> Chat { get; set; } = new();
}

/// <summary>Сессия хранится в профиле пользователя (JSON) рядом с настройками.</summary>
public static class SessionStore
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "OwenStEditor", "session.json");

    /// <summary>Сохранённая сессия или <c>null</c>, если её нет или файл не читается.</summary>
    public static SessionState? Load()
    {
        try
        {
            if (!File.Exists(FilePath))
            {
                return null;
            }

            var state = JsonSerializer.Deserialize<SessionState>(File.ReadAllText(FilePath));
            if (state == null)
            {
                return null;
            }

            // "Files": null или "Chat": null в файле не должны ронять восстановление.
            state.Files ??= new();
            state.Chat ??= new();
            return state;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Записывает сессию через временный файл; <c>false</c> — записать не удалось.</summary>
    public static bool Save(SessionState state)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            var tmp = FilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(state));
            File.Move(tmp, FilePath, true);
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public static void Clear()
    {
        try
        {
            File.Delete(FilePath);
        }
        catch (Exception)
        {
        }
    }
}
