/*
 * Covers the persistent demo counter and the session store, both kept as files under the temporary
 * data home. Each test deletes or overwrites its file so it starts from a known state and leaves
 * none behind.
 */
using Xunit;

namespace StEditor.Tests;

public class UserStateTests
{
    [Fact]
    public void DemoAllowsFiveAiCallsAcrossRestarts()
    {
        var file = TestEnvironment.UserFile("JalmenexStEditor", "demo.dat");
        File.Delete(file);
        Assert.Equal(DemoUsage.Limit, DemoUsage.Remaining);
        // Every call up to Limit succeeds, and each one lowers the count stored in the file.
        for (var i = 0; i < DemoUsage.Limit; i++) Assert.True(DemoUsage.TryConsume());
        Assert.Equal(0, DemoUsage.Remaining);
        Assert.False(DemoUsage.TryConsume());

        // An unreadable counter counts as spent, never as a fresh demo.
        File.WriteAllBytes(file, new byte[40]);
        Assert.Equal(0, DemoUsage.Remaining);
        Assert.False(DemoUsage.TryConsume());
        File.Delete(file);
    }

    [Fact]
    public void SessionIsSavedLoadedAndCleared()
    {
        var state = new SessionState { ActiveIndex = 1, TaskText = "Задание" };
        state.Files.Add(new SessionFile { Path = "/tmp/a.st", Line = 3, Column = 7 });
        state.Chat.Add(new ChatMessage { Role = "user", Text = "вопрос" });

        // Save reports success as a bool.
        Assert.True(SessionStore.Save(state));
        var loaded = SessionStore.Load()!;
        Assert.Equal(("/tmp/a.st", 3, 7), (loaded.Files[0].Path, loaded.Files[0].Line, loaded.Files[0].Column));
        Assert.Equal((1, "Задание", "user", "вопрос"), (loaded.ActiveIndex, loaded.TaskText, loaded.Chat[0].Role, loaded.Chat[0].Text));

        // A null Files list in the JSON is loaded as an empty list.
        File.WriteAllText(TestEnvironment.UserFile("OwenStEditor", "session.json"), "{\"Files\": null}");
        Assert.Empty(SessionStore.Load()!.Files);
        // Malformed JSON makes Load return null, not throw.
        File.WriteAllText(TestEnvironment.UserFile("OwenStEditor", "session.json"), "{ broken");
        Assert.Null(SessionStore.Load());
        // After Clear, Load finds no session and returns null.
        SessionStore.Clear();
        Assert.Null(SessionStore.Load());
    }
}
