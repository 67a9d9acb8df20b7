// STAND-IN LLM server (see LlmStubServer.cs):
//   dotnet run --project stubs/LlmServer -- [--port 8765] [--key KEY] [--reject-template-kwargs] [--model NAME]...
using StEditor.Stubs;

var port = 8765;
string? key = null;
var reject = false;
var models = new List<string>();
for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--key": key = args[++i]; break;
        case "--reject-template-kwargs": reject = true; break;
        case "--model": models.Add(args[++i]); break;
    }
}

using var server = new LlmStubServer(port, key, reject, models.ToArray());
server.Start();
Console.WriteLine($"LLM stand-in: {server.BaseUrl} (Ctrl+C — остановить)");
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
