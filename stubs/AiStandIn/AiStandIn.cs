// A stand-in for the AI providers, which cannot be reached here, for the program's runs and tests:
// an HTTP server on 127.0.0.1 that serves GET /v1/models, POST /v1/messages (Anthropic) and POST
// /v1/chat/completions (OpenAI) in the providers' shapes. It knows nothing: a chat is answered by
// echoing what it got (the start of the last user message, the context line of the system prompt,
// and any ```json block of the question), so a test can see what the program sent.
// Point the program at it with BRIRIFEN_AI_BASE_URL=http://127.0.0.1:<port>.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace AiProviderStandIn;

public sealed partial class AiStandIn : IDisposable
{
    /// <summary>The models both providers list here.</summary>
    public static readonly string[] Models = ["standin-small", "standin-large"];

    readonly HttpListener _listener = new();
    int _served;

    AiStandIn(int port)
    {
        Port = port;
        _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public int Port { get; }

    /// <summary>The value for BRIRIFEN_AI_BASE_URL.</summary>
    public string BaseUrl => $"http://127.0.0.1:{Port}";

    /// <summary>Starts listening on 127.0.0.1:port (0 = a free port).</summary>
    public static AiStandIn Start(int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new AiStandIn(port);
    }

    public void Dispose() => _listener.Close();

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) when (!_listener.IsListening) { return; }
            catch (HttpListenerException) { continue; }
            _ = Task.Run(() => Serve(context));
        }
    }

    void Serve(HttpListenerContext context)
    {
        var request = context.Request;
        var anthropic = request.Headers["x-api-key"] is not null;
        // Any key is accepted here, whatever its value, while the real providers reject keys they
        // did not issue.
        var bearer = request.Headers["Authorization"] is { } auth && auth.StartsWith("Bearer ") && auth.Length > 7;
        var path = request.Url!.AbsolutePath;
        var (status, body) = (request.HttpMethod, path) switch
        {
            (_, _) when !anthropic && !bearer => (401, Error(path.EndsWith("/messages"), "authentication_error", "No API key: send x-api-key or Authorization: Bearer.")),
            ("GET", "/v1/models") => (200, ModelList(anthropic)),
            ("POST", "/v1/messages") => Chat(Read(request), anthropic: true),
            ("POST", "/v1/chat/completions") => Chat(Read(request), anthropic: false),
            _ => (404, Error(anthropic, "not_found_error", $"No such endpoint: {request.HttpMethod} {path}")),
        };
        var bytes = Encoding.UTF8.GetBytes(body.ToJsonString());
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        context.Response.ContentLength64 = bytes.Length;
        context.Response.OutputStream.Write(bytes);
        context.Response.Close();
    }

    static JsonNode? Read(HttpListenerRequest request)
    {
        using var reader = new StreamReader(request.InputStream, Encoding.UTF8);
        try { return JsonNode.Parse(reader.ReadToEnd()); }
        catch (System.Text.Json.JsonException) { return null; }
    }

    static JsonObject Error(bool anthropic, string type, string message) => anthropic
        ? new JsonObject { ["type"] = "error", ["error"] = new JsonObject { ["type"] = type, ["message"] = message } }
        : new JsonObject { ["error"] = new JsonObject { ["message"] = message, ["type"] = type } };

    static JsonObject ModelList(bool anthropic)
    {
        var data = new JsonArray();
        foreach (var id in Models)
            data.Add(anthropic
                ? new JsonObject { ["type"] = "model", ["id"] = id, ["display_name"] = id, ["created_at"] = "2025-01-01T00:00:00Z" }
                : new JsonObject { ["id"] = id, ["object"] = "model", ["created"] = 1735689600, ["owned_by"] = "standin" });
        return anthropic
            ? new JsonObject { ["data"] = data, ["has_more"] = false, ["first_id"] = Models[0], ["last_id"] = Models[^1] }
            : new JsonObject { ["object"] = "list", ["data"] = data };
    }

    (int, JsonObject) Chat(JsonNode? body, bool anthropic)
    {
        // Only model and messages are checked. The Anthropic Messages API also requires
        // max_tokens, which this stub never asks for.
        if (body?["model"] is null || body["messages"] is not JsonArray messages)
            return (400, Error(anthropic, "invalid_request_error", "model and messages are required."));
        var system = anthropic ? Text(body["system"]) : Text(messages.FirstOrDefault(m => (string?)m?["role"] is "system" or "developer")?["content"]);
        var question = Text(messages.LastOrDefault(m => (string?)m?["role"] == "user")?["content"]);
        var answer = new StringBuilder($"You asked about: {(question.Length > 80 ? question[..80] : question)}");
        var contextLine = system.Split('\n').FirstOrDefault(l => l.StartsWith("[Context:")) ?? system.Split('\n')[0];
        answer.Append($"\nContext received: {(contextLine.Length > 0 ? contextLine : "(none)")}");
        // A block of the question comes back fenced on lines of its own, as a provider writes one.
        foreach (Match block in JsonBlock().Matches(question)) answer.Append("\n```json\n").Append(block.Groups[1].Value.Trim()).Append("\n```");
        var text = answer.ToString();
        var id = Interlocked.Increment(ref _served);
        var model = (string?)body["model"];
        // Token counts are characters divided by four, not counted by a tokenizer as the providers
        // do: 120 characters of system prompt and 40 of question give (120 + 40) / 4 = 40 input
        // tokens.
        var usage = (Input: (system.Length + question.Length) / 4, Output: text.Length / 4);
        return (200, anthropic
            ? new JsonObject
            {
                ["id"] = $"msg_standin_{id}", ["type"] = "message", ["role"] = "assistant", ["model"] = model,
                ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = text }),
                ["stop_reason"] = "end_turn",
                ["usage"] = new JsonObject { ["input_tokens"] = usage.Input, ["output_tokens"] = usage.Output },
            }
            : new JsonObject
            {
                ["id"] = $"chatcmpl-standin-{id}", ["object"] = "chat.completion", ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = model,
                ["choices"] = new JsonArray(new JsonObject
                {
                    ["index"] = 0, ["finish_reason"] = "stop",
                    ["message"] = new JsonObject { ["role"] = "assistant", ["content"] = text },
                }),
                ["usage"] = new JsonObject { ["prompt_tokens"] = usage.Input, ["completion_tokens"] = usage.Output },
            });
    }

    /// <summary>A message's text: a plain string, or the text parts of a list of content blocks.</summary>
    static string Text(JsonNode? content) => content switch
    {
        JsonValue v => (string?)v ?? "",
        JsonArray parts => string.Concat(parts.Select(p => (string?)p?["text"] ?? "")),
        _ => "",
    };

    [GeneratedRegex(@"```json\s*([\s\S]*?)```")]
    private static partial Regex JsonBlock();

    public static int Main(string[] args)
    {
        var port = 0;
        for (var i = 0; i < args.Length; i++)
            if (args[i] == "--port" && i + 1 < args.Length) port = int.Parse(args[++i]);
        using var server = Start(port);
        Console.WriteLine($"AI stand-in listening on {server.BaseUrl} (set BRIRIFEN_AI_BASE_URL={server.BaseUrl})");
        var done = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; done.Set(); };
        AppDomain.CurrentDomain.ProcessExit += (_, _) => done.Set();
        done.Wait();
        return 0;
    }
}
