namespace StEditor;

/// <summary>Страница окна настроек: нейросеть или общие.</summary>
public enum SettingsPage
{
    Llm,
    General
}
