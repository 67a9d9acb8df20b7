// STAND-IN for the OpenAI-compatible LLM service that LlmApi talks to. Listens on 127.0.0.1 only:
//   POST {base}/chat/completions - the reply is computed from the request: the ```st block of the
//        last user message comes back with the task as a comment; a prompt without a block is
//        answered with its last word;
//   GET  {base}/models           - the configured model names.
// Options: a required bearer key (401 otherwise) and rejecting `chat_template_kwargs` (400 naming it).
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace StEditor.Stubs;

/// <summary>
/// Only the last user message of the request is read and answered, whereas the OpenAI service
/// answers from the whole message list, and the reply is computed text rather than model output.
/// </summary>
public sealed class LlmStubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string? _requiredKey;
    private readonly bool _rejectTemplateKwargs;
    private readonly string[] _models;

    public LlmStubServer(int port, string? requiredKey = null, bool rejectTemplateKwargs = false, params string[] models)
    {
        _requiredKey = requiredKey;
        _rejectTemplateKwargs = rejectTemplateKwargs;
        _models = models.Length > 0 ? models : ["stub-model"];
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        BaseUrl = $"http://127.0.0.1:{port}/v1";
    }

    public string BaseUrl { get; }

    public void Start()
    {
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                _ = Task.Run(() => Handle(context));
            }
        });
    }

    public void Dispose() => _listener.Close();

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var (status, body) = (404, Error("not found: " + request.Url!.AbsolutePath));
        if (_requiredKey != null && request.Headers["Authorization"] != "Bearer " + _requiredKey)
        {
            (status, body) = (401, Error("invalid api key"));
        }
        else if (request.HttpMethod == "GET" && request.Url!.AbsolutePath == "/v1/models")
        {
            var data = new JsonArray(_models.Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model" }).ToArray());
            (status, body) = (200, new JsonObject { ["object"] = "list", ["data"] = data }.ToJsonString());
        }
        else if (request.HttpMethod == "POST" && request.Url!.AbsolutePath == "/v1/chat/completions")
        {
            using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
            (status, body) = Chat(JsonNode.Parse(reader.ReadToEnd())!.AsObject());
        }

        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    private (int, string) Chat(JsonObject request)
    {
        if (_rejectTemplateKwargs && request.ContainsKey("chat_template_kwargs"))
        {
            return (400, Error("unsupported field: chat_template_kwargs"));
        }

        // Any model name is accepted here and simply echoed back, whereas the OpenAI service
        // answers a model it does not have with an error.
        var prompt = request["messages"]!.AsArray()
            .LastOrDefault(m => (string?)m!["role"] == "user")?["content"]?.GetValue<string>() ?? "";
        // OpenAI's chat.completion object also carries id, created and usage fields, which this
        // reply leaves out.
        var reply = new JsonObject
        {
            ["object"] = "chat.completion",
            ["model"] = (string?)request["model"],
            ["choices"] = new JsonArray(new JsonObject
            {
                ["index"] = 0,
                ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = Answer(prompt) },
                ["finish_reason"] = "stop"
            })
        };
        return (200, reply.ToJsonString());
    }

    /// <summary>Код из блока ```st с заданием в комментарии, иначе последнее слово запроса.</summary>
    public static string Answer(string prompt)
    {
        prompt = prompt.ReplaceLineEndings("\n");
        var start = prompt.IndexOf("```st\n", StringComparison.Ordinal);
        var end = start < 0 ? -1 : prompt.IndexOf("```", start + 6, StringComparison.Ordinal);
        if (end < 0)
        {
            var words = prompt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            return words.Length == 0 ? "" : words[^1].Trim('.', ',', '!', '?', ':', ';');
        }

        // Задание — первый абзац запроса без заголовка «Техническое задание:».
        var task = prompt.Split("\n\n")[0].Replace("Техническое задание:", "").Trim().ReplaceLineEndings(" ");
        var code = prompt[(start + 6)..end].TrimEnd('\n');
        return $"Суть запроса: {task}\n```st\n// {task}\n{code}\n```";
    }

    /// <summary>
    /// OpenAI error objects also carry type, param and code, but only message is set here.
    /// </summary>
    private static string Error(string message) => new JsonObject { ["error"] = new JsonObject { ["message"] = message } }.ToJsonString();
}
