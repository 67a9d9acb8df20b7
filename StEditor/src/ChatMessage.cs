namespace StEditor;

/// <summary>Сообщение переписки с моделью: роль ("user" / "assistant") и текст.</summary>
public sealed class ChatMessage
{
    public string Role { get; set; } = "";
    public string Text { get; set; } = "";
}
