/*
 * Checks that settings survive a save-and-load round trip, that a legacy ini file is migrated once
 * and then removed, that an unreadable file falls back to defaults, and that usage counters
 * outlive Clone and CopyFrom. The tests share the settings file under the temporary data home, so
 * each one deletes or overwrites it first.
 */
using Xunit;

namespace StEditor.Tests;

public class LlmSettingsTests
{
    private static readonly string LegacyIni = Path.Combine(AppContext.BaseDirectory, "settings.ini");

    [Fact]
    public void SavedSettingsComeBackUnchangedAndEncrypted()
    {
        File.Delete(LlmSettings.FilePath);
        var settings = LlmSettings.Load();
        // With the file deleted, Load produces the default model list and its active entry.
        Assert.Equal("HyperQwen", settings.ActiveEntry.Name);

        // The name contains a literal backslash followed by n, to check that it survives storage
        // unescaped.
        var local = new LlmModelEntry { Name = "Локальная \\n", BaseUrl = "http://127.0.0.1:1/v1", Model = "m" };
        local.SetKey("user-key");
        settings.Models.Add(local);
        settings.ActiveModel = local.Name;
        settings.OwenPath = @"\\server\share\new";
        settings.Theme = "light";
        settings.AutosaveIntervalMs = 2000;
        settings.EditorFontSize = 20;
        settings.Save();
        // The raw file must not contain the property name, so settings are not written as plain
        // readable text.
        Assert.DoesNotContain("OwenPath", File.ReadAllText(LlmSettings.FilePath));

        var loaded = LlmSettings.Load();
        Assert.Equal(@"\\server\share\new", loaded.OwenPath);
        Assert.Equal(("Локальная \\n", "user-key"), (loaded.ActiveEntry.Name, loaded.ActiveEntry.KeyPlain()));
        Assert.Equal(("light", 2000, 20), (loaded.Theme, loaded.AutosaveIntervalMs, loaded.EditorFontSize));
    }

    [Fact]
    public void LegacyIniIsMigratedIntoEncryptedSettings()
    {
        File.Delete(LlmSettings.FilePath);
        // Out-of-range values in the ini (a negative timeout, a short autosave interval, an
        // oversized font) let the test check that defaults replace them.
        File.WriteAllText(LegacyIni, string.Join("\n",
            "[llm]", "BaseUrl=https://hyperqwen.online/v1/", "Model=qwen", "ApiKey=plain-key", "TimeoutSec=-5",
            "[editor]", "AutosaveMs=500", "Theme=dark", "EditorFontSize=99",
            "[model]", "Name=Удалённая", "BaseUrl=https://ai.welrania.example/v1",
            "[model]", "BaseUrl=" + LlmSettings.BothubBaseUrl, "Model=mimo-v2.5",
            "[model]", "BaseUrl=" + LlmSettings.BothubBaseUrl, "Model=glm-5.3-flash", "ApiKey=old-key"));
        // The finally block removes the ini even if an assertion fails, so a leftover file cannot
        // trigger migration in later tests.
        try
        {
            var settings = LlmSettings.Load();

            Assert.False(File.Exists(LegacyIni));
            Assert.True(File.Exists(LlmSettings.FilePath));
            // The section without a Model line is absent after migration. The two later sections
            // are named after their models.
            Assert.Equal(new[] { "Основная", "mimo-v2.5", "glm-5.3-flash" }, settings.Models.Select(m => m.Name));
            var main = settings.Models[0];
            Assert.Equal(("https://api.hyperqwen.online/v1", "plain-key"), (main.BaseUrl, main.KeyPlain()));
            // The migrated key is stored protected under a fixed prefix, and KeyPlain still
            // returns the original text.
            Assert.StartsWith("dpapi$2$", main.KeyEnc);
            Assert.Equal("bothub", settings.Models[1].ProtectedResource);
            // Without activation a stored bothub key waits, locked, for the licence.
            Assert.Equal(("legacy-locked", "old-key"), (settings.Models[2].ProtectedResource, KeyVault.Unprotect(settings.Models[2].KeyEnc)));
            Assert.Equal(("Основная", 15000, "one-monokai"), (settings.ActiveModel, settings.AutosaveIntervalMs, settings.Theme));
            Assert.Equal((LlmSettings.DefaultTimeoutSec, 12), (settings.TimeoutSec, settings.EditorFontSize));

            // Loading a second time, after the ini is gone, must give the same models, so
            // migration does not run again or add duplicates.
            var reloaded = LlmSettings.Load();
            Assert.Equal(settings.Models.Select(m => (m.Name, m.BaseUrl, m.ProtectedResource)), reloaded.Models.Select(m => (m.Name, m.BaseUrl, m.ProtectedResource)));
        }
        finally
        {
            File.Delete(LegacyIni);
        }
    }

    [Fact]
    public void UnreadableSettingsFallBackToDefaults()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LlmSettings.FilePath)!);
        // Sixty-four null bytes cannot be read as settings.
        File.WriteAllBytes(LlmSettings.FilePath, new byte[64]);
        var settings = LlmSettings.Load();
        Assert.Equal(LlmSettings.DefaultLocalModel().BaseUrl, settings.ActiveEntry.BaseUrl);
        Assert.Equal("system", settings.Theme);
    }

    [Fact]
    public void UsageCountersSurviveCloneAndCopyFrom()
    {
        var live = new LlmSettings();
        live.Models.Add(new LlmModelEntry { Name = "m", UsageRequests = 3, UsageBytes = 700 });
        var edited = live.Clone();
        // Copying an edited clone back over the live settings must keep counters that the clone
        // carried over.
        live.CopyFrom(edited);
        Assert.Equal((3L, 700L), (live.Models[^1].UsageRequests, live.Models[^1].UsageBytes));
    }
}
