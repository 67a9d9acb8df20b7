/*
 * Runs the update checker against a throwaway HTTP listener on a free port that serves one
 * manifest. It checks that only a strictly newer, parseable version is offered.
 */
using System.Net;
using System.Text;
using Xunit;

namespace StEditor.Tests;

public class UpdateCheckerTests
{
    /// <summary>Статический HTTP-сервер на 127.0.0.1, отдающий один манифест.</summary>
    private static HttpListener Serve(string manifest, out string url)
    {
        url = $"http://127.0.0.1:{LlmApiTests.FreePort()}/updates/";
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        // The background loop answers only the manifest path and sends 404 for any other path. It
        // exits once disposing the listener stops it.
        _ = Task.Run(async () =>
        {
            while (listener.IsListening)
            {
                var context = await listener.GetContextAsync();
                var found = context.Request.Url!.AbsolutePath == "/updates/update.json";
                context.Response.StatusCode = found ? 200 : 404;
                context.Response.OutputStream.Write(found ? Encoding.UTF8.GetBytes(manifest) : Array.Empty<byte>());
                context.Response.Close();
            }
        });
        return listener;
    }

    [Fact]
    public async Task NewerManifestVersionIsOfferedAndOlderIsNot()
    {
        using (Serve(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update.json")), out var url))
        {
            var update = await UpdateChecker.CheckAsync(url);
            // The manifest is copied to the test output folder and declares version 99.0.0, which
            // must be above the current version.
            Assert.Equal(("99.0.0", "http://127.0.0.1:8766/StEditor-99.0.0.zip"), (update!.Version, update.Url));
            Assert.NotEmpty(update.Notes);
        }

        // A version equal to the current one is not an update.
        using (Serve("{\"version\": \"" + UpdateChecker.CurrentVersion + "\", \"url\": \"x\"}", out var url))
            Assert.Null(await UpdateChecker.CheckAsync(url));
        // A version that cannot be parsed yields null, not an error.
        using (Serve("{\"version\": \"новая\"}", out var url))
            Assert.Null(await UpdateChecker.CheckAsync(url));
        // An empty manifest URL yields null.
        Assert.Null(await UpdateChecker.CheckAsync(""));
    }
}
