using System.Net.Http;
using System.Text.Json;

namespace StEditor;

/// <summary>
/// Проверка обновлений: читает манифест <c>{UpdateConfig.ServerUrl}/update.json</c>
/// (<c>{"version": "1.2.0", "url": "…", "notes": "…"}</c>) и сравнивает версию с установленной.
/// </summary>
public static class UpdateChecker
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    private static readonly JsonSerializerOptions ManifestOptions = new() { IncludeFields = true, PropertyNameCaseInsensitive = true };

    /// <summary>Версия установленной программы (версия сборки).</summary>
    public static string CurrentVersion => (typeof(UpdateChecker).Assembly.GetName().Version ?? new Version(0, 0)).ToString(3);

    /// <summary>Новая версия с сервера обновлений или <c>null</c>, если обновлять нечего.</summary>
    public static Task<UpdateInfo?> CheckAsync() => CheckAsync(UpdateConfig.ServerUrl);

    internal static async Task<UpdateInfo?> CheckAsync(string serverUrl)
    {
        if (string.IsNullOrWhiteSpace(serverUrl))
        {
            return null;
        }

        var json = await Http.GetStringAsync(serverUrl.TrimEnd('/') + "/update.json");
        var info = JsonSerializer.Deserialize<UpdateInfo>(json, ManifestOptions);
        // Версия манифеста, которую нельзя разобрать, обновлением не считается.
        return info != null && Version.TryParse(info.Version, out var offered)
               && offered > Version.Parse(CurrentVersion)
            ? info
            : null;
    }
}
