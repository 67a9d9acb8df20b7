namespace StEditor;

/// <summary>
/// Издание программы — задаётся при сборке (метаданные сборки `Edition`, как адрес обновлений
/// в <see cref="UpdateConfig"/>). «simple» — упрощённое издание с предустановленной моделью;
/// любое другое значение или его отсутствие — полное издание.
/// </summary>
public static class AppEdition
{
    public static bool IsSimple { get; } =
        string.Equals(UpdateConfig.ReadMetadata("Edition"), "simple", StringComparison.OrdinalIgnoreCase);

    /// <summary>Настройки нейросети (модели, ключи, таймауты) доступны только в полном издании.</summary>
    public static bool HasModelSettings => !IsSimple;

    /// <summary>Проверка обновлений «по воздуху» — только в полном издании.</summary>
    public static bool HasAirUpdates => !IsSimple;
}
