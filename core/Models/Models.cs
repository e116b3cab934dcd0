namespace Lorvivio.AIG.Core.Models;

/// <summary>
/// One chat message: a role ("system", "user" or "assistant") and its text.
/// </summary>
public class Message
{
    /// <summary>The role of the message's author.</summary>
    public string Role { get; set; } = string.Empty;

    /// <summary>The text of the message.</summary>
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// A chat-completion request addressed to a "provider/model" string.
/// </summary>
public class AiRequest
{
    /// <summary>The target as "provider/model", e.g. "openai/gpt-4o".</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>The conversation, in order.</summary>
    public List<Message> Messages { get; set; } = new();

    /// <summary>"provider/model" strings tried in this order by multi-provider requests.</summary>
    public List<string>? Order { get; set; }

    /// <summary>Sampling temperature.</summary>
    public float? Temperature { get; set; }

    /// <summary>Maximum number of tokens to generate.</summary>
    public int? MaxTokens { get; set; }

    /// <summary>Nucleus sampling probability.</summary>
    public float? TopP { get; set; }

    /// <summary>Top-k sampling.</summary>
    public int? TopK { get; set; }

    /// <summary>Whether the answer is streamed.</summary>
    public bool Stream { get; set; }

    /// <summary>Repetition penalty.</summary>
    public float? RepetitionPenalty { get; set; }

    /// <summary>Frequency penalty.</summary>
    public float? FrequencyPenalty { get; set; }

    /// <summary>Presence penalty.</summary>
    public float? PresencePenalty { get; set; }

    /// <summary>Sequences at which generation stops.</summary>
    public List<string>? Stop { get; set; }

    /// <summary>Top-level system prompt.</summary>
    public string? System { get; set; }

    /// <summary>Settings passed to the provider as they are.</summary>
    public Dictionary<string, object?>? ProviderOptions { get; set; }
}

/// <summary>
/// A provider's answer, or in a stream one chunk of it; Error is set when the request failed.
/// </summary>
public class AiResponse
{
    /// <summary>The response's identifier.</summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>The "provider/model" string that was asked.</summary>
    public string Model { get; set; } = string.Empty;

    /// <summary>The name of the provider that answered.</summary>
    public string? Provider { get; set; }

    /// <summary>The text the model answered; in a stream, the text of this chunk.</summary>
    public string? Content { get; set; }

    /// <summary>The failure, or null on success.</summary>
    public AiError? Error { get; set; }
}

/// <summary>
/// Why a request failed.
/// </summary>
public class AiError
{
    /// <summary>The failure's description.</summary>
    public string Message { get; set; } = string.Empty;
}

/// <summary>
/// Settings for one provider.
/// </summary>
public class ProviderConfig
{
    /// <summary>How many times a failed request is retried.</summary>
    public int MaxRetries { get; set; } = 3;
}

/// <summary>
/// The responses of a request sent to several providers in order.
/// </summary>
public class MultiProviderResponse
{
    /// <summary>One response per provider, in the request's order.</summary>
    public List<AiResponse> Responses { get; set; } = new();

    /// <summary>Time taken by all providers together, in milliseconds.</summary>
    public long TotalDurationMs { get; set; }

    /// <summary>Whether any provider answered with text and no error.</summary>
    public bool HasSuccess { get; set; }

    /// <summary>The first response with text and no error, if any.</summary>
    public AiResponse? FirstSuccess { get; set; }
}
