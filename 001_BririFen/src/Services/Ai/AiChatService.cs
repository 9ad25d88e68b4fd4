using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BririFen.Services.Ai;

/// <summary>A model the provider offers; shown by its id.</summary>
public sealed record AiModelInfo(string Id, string? DisplayName)
{
    // The settings' editable model box takes the selected item's text as the model.
    public override string ToString() => Id;
}

/// <summary>One turn of a chat: "user" or "assistant".</summary>
public sealed record AiMessage(string Role, string Text);

/// <summary>
/// Talks to the AI provider: the Anthropic Messages API or the OpenAI Chat Completions API, and
/// the models list of either. The base address is BRIRIFEN_AI_BASE_URL when set, else the
/// provider's public one.
/// </summary>
public static class AiChatService
{
    const string AnthropicVersion = "2023-06-01";
    const int MaxTokens = 4096;

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(5) };

    static string BaseUrl(AiProvider provider) =>
        (Environment.GetEnvironmentVariable("BRIRIFEN_AI_BASE_URL") is { Length: > 0 } env
            ? env
            : provider == AiProvider.Anthropic ? "https://api.anthropic.com" : "https://api.openai.com").TrimEnd('/');

    static HttpRequestMessage Request(HttpMethod method, AiProvider provider, string key, string path)
    {
        var request = new HttpRequestMessage(method, BaseUrl(provider) + path);
        if (provider == AiProvider.Anthropic)
        {
            request.Headers.Add("x-api-key", key);
            request.Headers.Add("anthropic-version", AnthropicVersion);
        }
        else
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
        }
        return request;
    }

    /// <summary>The provider's models, as it lists them. Synchronous: the settings window calls it off the UI thread.</summary>
    public static IReadOnlyList<AiModelInfo> LoadModels(string? key, AiProvider provider)
    {
        if (string.IsNullOrWhiteSpace(key)) throw new InvalidOperationException("Enter the API key first.");
        var path = provider == AiProvider.Anthropic ? "/v1/models?limit=1000" : "/v1/models";
        using var request = Request(HttpMethod.Get, provider, key.Trim(), path);
        using var response = Http.Send(request);
        using var reader = new StreamReader(response.Content.ReadAsStream());
        var body = Parse(response, reader.ReadToEnd());
        return body["data"]?.AsArray()
            .Select(m => new AiModelInfo((string)m!["id"]!, (string?)m["display_name"]))
            .ToList() ?? [];
    }

    /// <summary>
    /// Sends the conversation with the system prelude and returns the answer's text.
    /// </summary>
    public static async Task<string> ChatAsync(AiSettings settings, string system, IReadOnlyList<AiMessage> messages, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(settings.ApiKey)) throw new InvalidOperationException("Set the AI provider's API key in Settings first.");
        var model = settings.Model.Length > 0 ? settings.Model : AiSettings.DefaultModels[settings.Provider];
        var anthropic = settings.Provider == AiProvider.Anthropic;
        var turns = new JsonArray();
        // OpenAI takes the prelude as the first message; Anthropic as its own field.
        if (!anthropic) turns.Add(new JsonObject { ["role"] = "system", ["content"] = system });
        foreach (var message in messages) turns.Add(new JsonObject { ["role"] = message.Role, ["content"] = message.Text });
        var payload = new JsonObject { ["model"] = model, ["messages"] = turns };
        if (anthropic)
        {
            payload["system"] = system;
            payload["max_tokens"] = MaxTokens;
            if (settings.Effort is { } effort) payload["output_config"] = new JsonObject { ["effort"] = effort };
        }
        else if (settings.Effort is { } effort)
        {
            payload["reasoning_effort"] = effort;
        }

        using var request = Request(HttpMethod.Post, settings.Provider, settings.ApiKey.Trim(), anthropic ? "/v1/messages" : "/v1/chat/completions");
        request.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");
        using var response = await Http.SendAsync(request, ct);
        var body = Parse(response, await response.Content.ReadAsStringAsync(ct));
        return anthropic
            ? string.Concat(body["content"]?.AsArray().Where(b => (string?)b?["type"] == "text").Select(b => (string?)b!["text"]) ?? [])
            : (string?)body["choices"]?[0]?["message"]?["content"] ?? "";
    }

    /// <summary>The response's JSON; a failed call throws with the provider's own error message.</summary>
    static JsonNode Parse(HttpResponseMessage response, string text)
    {
        JsonNode? body = null;
        try { body = JsonNode.Parse(text); } catch (JsonException) { }
        if (!response.IsSuccessStatusCode)
        {
            var message = (string?)body?["error"]?["message"] ?? text;
            throw new InvalidOperationException($"The AI provider answered {(int)response.StatusCode}: {message}");
        }
        return body ?? throw new InvalidOperationException("The AI provider's answer is not JSON.");
    }
}
