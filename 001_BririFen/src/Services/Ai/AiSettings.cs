namespace BririFen.Services.Ai;

public enum AiProvider { Anthropic, OpenAi }

/// <summary>The AI assistant's provider, key and model, saved with the local settings.</summary>
public sealed class AiSettings
{
    /// <summary>The model taken when the user has chosen none.</summary>
    public static IReadOnlyDictionary<AiProvider, string> DefaultModels { get; } = new Dictionary<AiProvider, string>
    {
        [AiProvider.Anthropic] = "claude-sonnet-4-5",
        [AiProvider.OpenAi] = "gpt-5",
    };

    public AiProvider Provider { get; set; }
    public string ApiKey { get; set; } = "";
    public string Model { get; set; } = "";
    /// <summary>Reasoning effort where the model takes one; null leaves the provider's default.</summary>
    public string? Effort { get; set; }
}
