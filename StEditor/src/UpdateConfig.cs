using System.Reflection;

namespace StEditor;

/// <summary>Where client updates are published — fixed at build time.</summary>
public static class UpdateConfig
{
    private const string MetadataKey = "UpdateServerUrl";

    /// <summary>Server URL from assembly metadata `UpdateServerUrl`.</summary>
    public static string ServerUrl { get; } = ReadMetadata(MetadataKey);

    /// <summary>
    /// False when the metadata entry is absent or blank.
    /// </summary>
    public static bool Configured => !string.IsNullOrWhiteSpace(ServerUrl);

    /// <summary>Значение метаданных сборки по ключу (издание читает так же — <see cref="AppEdition"/>).</summary>
    internal static string ReadMetadata(string key)
    {
        try
        {
            var assembly = Assembly.GetEntryAssembly();
            // No entry assembly, for example in some hosts or test runners, gives an empty URL.
            if (assembly == null)
            {
                return "";
            }

            foreach (var meta in assembly.GetCustomAttributes<AssemblyMetadataAttribute>())
            {
                // The key is matched case-insensitively, and the first match wins.
                if (string.Equals(meta.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    // Whitespace and trailing slashes are removed, so values with and without a
                    // final "/" give the same URL.
                    return (meta.Value ?? "").Trim().TrimEnd('/');
                }
            }
        }
        catch (Exception)
        {
        }

        return "";
    }
}

public sealed class UpdateInfo
{
    public string Version = "";
    public string Url = "";
    public string Notes = "";
}
