/*
 * Collects messages and sampling settings in mutable fields and turns them into an AiRequest in
 * Build. Each setter overwrites its field and returns the same instance for chaining, while
 * AddMessage appends in call order. Build checks that a model and at least one message exist, then
 * chooses the primary model. It copies the message list but passes the order, stop and
 * provider-option collections through as the builder's own instances. Clear resets every field to
 * its unset value.
 */
using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Client.Builders;

/// <summary>
/// Fluent builder for constructing AI requests
/// </summary>
public class PromptBuilder
{
    /// <summary>
    /// Messages are sent in the order added, with the role strings "system", "user" and
    /// "assistant".
    /// </summary>
    private readonly List<Message> _messages = new();
    private string? _model;
    private float? _temperature;
    private int? _maxTokens;
    private float? _topP;
    private int? _topK;
    /// <summary>
    /// A plain bool, so unset and explicitly disabled both send false.
    /// </summary>
    private bool _stream;
    private float? _repetitionPenalty;
    private float? _frequencyPenalty;
    private float? _presencePenalty;
    private List<string>? _stop;
    private string? _system;
    /// <summary>
    /// Set by WithModels, and its first entry becomes Model when WithModel was never called.
    /// </summary>
    private List<string>? _order;
    private Dictionary<string, object?>? _providerOptions;

    /// <summary>
    /// Set the model to use
    /// </summary>
    public PromptBuilder WithModel(string model)
    {
        _model = model;
        return this;
    }

    /// <summary>
    /// Set multiple models for failover (order determines priority)
    /// </summary>
    public PromptBuilder WithModels(params string[] models)
    {
        // Replaces any earlier list; calling it with no arguments gives an empty list, which Build
        // treats as unset.
        _order = models.ToList();
        return this;
    }

    /// <summary>
    /// Add a message to the conversation
    /// </summary>
    public PromptBuilder AddMessage(string role, string content)
    {
        _messages.Add(new Message { Role = role, Content = content });
        return this;
    }

    /// <summary>
    /// Add a system message
    /// </summary>
    public PromptBuilder AddSystemMessage(string content)
    {
        // Adds a message to the list, separate from the top-level system field set by WithSystem;
        // both can be sent together.
        return AddMessage("system", content);
    }

    /// <summary>
    /// Add a user message
    /// </summary>
    public PromptBuilder AddUserMessage(string content)
    {
        return AddMessage("user", content);
    }

    /// <summary>
    /// Add an assistant message
    /// </summary>
    public PromptBuilder AddAssistantMessage(string content)
    {
        return AddMessage("assistant", content);
    }

    /// <summary>
    /// Set temperature
    /// </summary>
    public PromptBuilder WithTemperature(float temperature)
    {
        _temperature = temperature;
        return this;
    }

    /// <summary>
    /// Set maximum tokens to generate
    /// </summary>
    public PromptBuilder WithMaxTokens(int maxTokens)
    {
        _maxTokens = maxTokens;
        return this;
    }

    /// <summary>
    /// Set top_p (nucleus sampling)
    /// </summary>
    public PromptBuilder WithTopP(float topP)
    {
        _topP = topP;
        return this;
    }

    /// <summary>
    /// Set top_k sampling
    /// </summary>
    public PromptBuilder WithTopK(int topK)
    {
        _topK = topK;
        return this;
    }

    /// <summary>
    /// Enable streaming
    /// </summary>
    public PromptBuilder WithStreaming(bool stream = true)
    {
        _stream = stream;
        return this;
    }

    /// <summary>
    /// Set repetition penalty
    /// </summary>
    public PromptBuilder WithRepetitionPenalty(float penalty)
    {
        _repetitionPenalty = penalty;
        return this;
    }

    /// <summary>
    /// Set frequency penalty
    /// </summary>
    public PromptBuilder WithFrequencyPenalty(float penalty)
    {
        _frequencyPenalty = penalty;
        return this;
    }

    /// <summary>
    /// Set presence penalty
    /// </summary>
    public PromptBuilder WithPresencePenalty(float penalty)
    {
        _presencePenalty = penalty;
        return this;
    }

    /// <summary>
    /// Set stop sequences
    /// </summary>
    public PromptBuilder WithStopSequences(params string[] stopSequences)
    {
        _stop = stopSequences.ToList();
        return this;
    }

    /// <summary>
    /// Set top-level system prompt
    /// </summary>
    public PromptBuilder WithSystem(string system)
    {
        _system = system;
        return this;
    }

    /// <summary>
    /// Add provider-specific option
    /// </summary>
    public PromptBuilder WithProviderOption(string key, object? value)
    {
        // The dictionary is created lazily, so ProviderOptions stays null unless an option is set;
        // a repeated key overwrites its earlier value.
        _providerOptions ??= new Dictionary<string, object?>();
        _providerOptions[key] = value;
        return this;
    }

    /// <summary>
    /// Build the final AI request
    /// </summary>
    public AiRequest Build()
    {
        // Example: WithModels("a", "b") without WithModel passes and Model becomes "a". A
        // whitespace _model with a non-empty order also passes, and Model is then that whitespace
        // string, because ?? only replaces null.
        if (string.IsNullOrWhiteSpace(_model) && (_order == null || !_order.Any()))
        {
            throw new InvalidOperationException("Model must be set using WithModel() or WithModels()");
        }

        if (!_messages.Any())
        {
            throw new InvalidOperationException("At least one message must be added");
        }

        // Messages are copied, so later AddMessage calls leave this request unchanged. A later
        // WithProviderOption on the same builder changes this request's ProviderOptions, because
        // that dictionary is shared.
        return new AiRequest
        {
            Model = _model ?? _order!.First(),
            Messages = _messages.ToList(),
            Order = _order,
            Temperature = _temperature,
            MaxTokens = _maxTokens,
            TopP = _topP,
            TopK = _topK,
            Stream = _stream,
            RepetitionPenalty = _repetitionPenalty,
            FrequencyPenalty = _frequencyPenalty,
            PresencePenalty = _presencePenalty,
            Stop = _stop,
            System = _system,
            ProviderOptions = _providerOptions
        };
    }

    /// <summary>
    /// Clear all settings and messages
    /// </summary>
    public PromptBuilder Clear()
    {
        // Fields are set to null rather than their lists being cleared, so requests built earlier
        // keep their order, stop and option collections.
        _messages.Clear();
        _model = null;
        _temperature = null;
        _maxTokens = null;
        _topP = null;
        _topK = null;
        _stream = false;
        _repetitionPenalty = null;
        _frequencyPenalty = null;
        _presencePenalty = null;
        _stop = null;
        _system = null;
        _order = null;
        _providerOptions = null;
        return this;
    }

    /// <summary>
    /// Get a copy of current messages
    /// </summary>
    public List<Message> GetMessages()
    {
        // The list is new, but the Message objects in it are the same instances the builder holds.
        return _messages.ToList();
    }
}
