/*
 * Exercises the chat client against a local stub server started on a free loopback port. Each test
 * builds a server, then a model entry pointing at it, and calls the client through that entry.
 * Together the tests check the reply text, the per-model usage counters, a retry when the server
 * rejects template kwargs, and the user-facing messages for HTTP and address failures.
 */
using System.Net;
using System.Net.Sockets;
using StEditor.Stubs;
using Xunit;

namespace StEditor.Tests;

public class LlmApiTests
{
    /// <summary>
    /// Binding to port 0 lets the OS choose an unused port. The listener is stopped before
    /// returning so that the caller can bind the same port.
    /// </summary>
    internal static int FreePort()
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    private static LlmStubServer StartServer(string? key = null, bool rejectKwargs = false)
    {
        // The two model ids passed here are the ones the model-list test later expects to find in
        // the server's body.
        var server = new LlmStubServer(FreePort(), key, rejectKwargs, "qwen-test", "glm-test");
        server.Start();
        return server;
    }

    private static LlmModelEntry Model(LlmStubServer server, string key = "")
    {
        // An empty key leaves the entry without a usable key, which matches a server started with
        // a null key.
        var model = new LlmModelEntry { Name = "stub", BaseUrl = server.BaseUrl + "/", Model = "qwen-test" };
        model.SetKey(key);
        return model;
    }

    [Fact]
    public async Task ChatReturnsTheModelsReplyAndCountsUsage()
    {
        using var server = StartServer(key: "secret");
        var model = Model(server, "secret");
        var prompt = "Техническое задание:\nДобавь сброс\n\nКод файла:\n```st\nFUNCTION_BLOCK A\nEND_FUNCTION_BLOCK\n```";
        // The history includes an assistant turn whose text is only a space.
        var history = new[] { new ChatMessage { Role = "user", Text = "раньше" }, new ChatMessage { Role = "assistant", Text = " " } };

        var reply = await LlmApi.ChatAsync(model, "system", prompt, 30, 100, history);

        // The expected reply repeats the task line from the prompt, both after the summary prefix
        // and as a comment inside the returned code block.
        Assert.Equal("Суть запроса: Добавь сброс\n```st\n// Добавь сброс\nFUNCTION_BLOCK A\nEND_FUNCTION_BLOCK\n```", reply);
        Assert.Equal(1, model.UsageRequests);
        // The byte counter has to exceed the prompt's character count, so it counts more than the
        // prompt text alone.
        Assert.True(model.UsageBytes > prompt.Length);
    }

    [Fact]
    public async Task ServerWithoutTemplateKwargsGetsTheRequestAgainWithoutThem()
    {
        using var server = StartServer(rejectKwargs: true);
        var model = Model(server);

        Assert.Equal("ок", await LlmApi.ChatAsync(model, "system", "Ответь одним словом: ок", 30, 100));
        // The counter reads two because the first request is rejected and the repeat without
        // kwargs is counted as well.
        Assert.Equal(2, model.UsageRequests);
        Assert.Equal("Модель отвечает: ок", await LlmApi.MicroTestAsync(model));
    }

    [Fact]
    public async Task HttpAndAddressFailuresBecomeUserMessages()
    {
        using var server = StartServer(key: "secret");

        var noKey = await Assert.ThrowsAsync<LlmException>(() => LlmApi.ChatAsync(Model(server, "wrong"), "s", "u", 30, 100));
        Assert.Contains("API-ключ", noKey.Message);
        // The user message names the key problem, while the inner exception keeps the raw HTTP
        // status.
        Assert.Contains("HTTP 401", noKey.InnerException!.Message);

        var wrongPath = Model(server, "secret");
        wrongPath.BaseUrl = server.BaseUrl + "/v2";
        Assert.Contains("Не найден", (await Assert.ThrowsAsync<LlmException>(() => LlmApi.ListModelsAsync(wrongPath))).Message);

        var badUrl = new LlmModelEntry { BaseUrl = "ftp://127.0.0.1/v1" };
        Assert.Contains("Адрес API", (await Assert.ThrowsAsync<LlmException>(() => LlmApi.MicroTestAsync(badUrl))).Message);
        // A counter of zero shows that a non-HTTP scheme is rejected before any request is sent.
        Assert.Equal(0, badUrl.UsageRequests);

        // A fresh free port has no listener, so the connection itself fails.
        var closed = new LlmModelEntry { BaseUrl = $"http://127.0.0.1:{FreePort()}/v1" };
        Assert.Contains("Не удалось подключиться", (await Assert.ThrowsAsync<LlmException>(() => LlmApi.ListModelsAsync(closed))).Message);
    }

    [Fact]
    public async Task ModelListIsTheServersBody()
    {
        using var server = StartServer();
        var body = await LlmApi.ListModelsAsync(Model(server));
        Assert.Contains("\"qwen-test\"", body);
        Assert.Contains("\"glm-test\"", body);
    }
}
