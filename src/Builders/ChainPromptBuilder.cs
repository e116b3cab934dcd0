/*
 * Runs an ordered list of steps against an IAigClient, where each step is a factory that turns the
 * previous step's text output into a PromptBuilder. ExecuteAsync gives initialInput to the first
 * factory, builds and sends each request, and passes the response text to the next factory. The
 * chain stops at the first step whose response is not successful or that throws. Each step's
 * outcome is recorded in a ChainStepResult, and the overall outcome in a ChainResult.
 */
using Lorvivio.AIG.Core.Extensions;
using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Client.Builders;

/// <summary>
/// Fluent builder for chaining multiple AI requests (output of one feeds into the next)
/// </summary>
public class ChainPromptBuilder
{
    /// <summary>
    /// Steps run in insertion order, and a step's position here becomes its StepIndex and its
    /// default name.
    /// </summary>
    private readonly List<ChainStep> _steps = new();
    private string? _defaultModel;

    /// <summary>
    /// Set a default model to use for all steps
    /// </summary>
    public ChainPromptBuilder WithDefaultModel(string model)
    {
        _defaultModel = model;
        return this;
    }

    /// <summary>
    /// Add a step with a custom builder factory
    /// </summary>
    public ChainPromptBuilder AddStep(string? name, Func<string?, PromptBuilder> builderFactory)
    {
        _steps.Add(new ChainStep { Name = name, BuilderFactory = builderFactory });
        return this;
    }

    /// <summary>
    /// Add a step with a custom builder factory and no name
    /// </summary>
    public ChainPromptBuilder AddStep(Func<string?, PromptBuilder> builderFactory)
    {
        return AddStep(null, builderFactory);
    }

    /// <summary>
    /// Add a step with a simple text prompt (previous output will be appended to user message)
    /// </summary>
    public ChainPromptBuilder AddStep(string name, string userPrompt, string? systemPrompt = null)
    {
        return AddStep(name, previousOutput =>
        {
            var builder = new PromptBuilder();
            
            // The lambda reads _defaultModel when the chain runs, not when the step is added, so
            // WithDefaultModel called after AddStep still applies; with no default model, Build
            // throws and the step is recorded as failed.
            if (!string.IsNullOrWhiteSpace(_defaultModel))
                builder.WithModel(_defaultModel);

            if (!string.IsNullOrWhiteSpace(systemPrompt))
                builder.AddSystemMessage(systemPrompt);

            // If there's previous output, append it to the prompt
            var finalPrompt = string.IsNullOrWhiteSpace(previousOutput)
                ? userPrompt
                : $"{userPrompt}\n\nInput:\n{previousOutput}";

            // Example: userPrompt "Summarize" with previous output "abc" gives
            // "Summarize\n\nInput:\nabc"; null or whitespace-only previous output sends userPrompt
            // unchanged.
            builder.AddUserMessage(finalPrompt);

            return builder;
        });
    }

    /// <summary>
    /// Execute all steps sequentially, passing output from one to the next
    /// </summary>
    public async Task<ChainResult> ExecuteAsync(
        IAigClient client,
        string? initialInput = null,
        CancellationToken cancellationToken = default)
    {
        // An empty chain throws instead of returning a failed ChainResult.
        if (!_steps.Any())
            throw new InvalidOperationException("Chain must have at least one step");

        var results = new List<ChainStepResult>();
        // A null initialInput reaches the first factory as null.
        string? currentOutput = initialInput;

        for (int i = 0; i < _steps.Count; i++)
        {
            var step = _steps[i];
            // Unnamed steps get a 1-based label while StepIndex stays 0-based, e.g. the third step
            // is "Step 3" with index 2.
            var stepName = step.Name ?? $"Step {i + 1}";

            try
            {
                // Build the request for this step
                var builder = step.BuilderFactory(currentOutput);
                // Build throws when no model or message is set, and the catch below turns that
                // into a failed step with no Request.
                var request = builder.Build();

                // Execute
                var response = await client.SendAsync(request, cancellationToken);

                // Use this output as input for next step
                currentOutput = response.GetTextContent();

                // Store result
                results.Add(new ChainStepResult
                {
                    StepName = stepName,
                    StepIndex = i,
                    Request = request,
                    Response = response,
                    Output = currentOutput,
                    Success = response.IsSuccess()
                });

                // If this step failed, stop the chain
                if (!response.IsSuccess())
                {
                    // currentOutput was already overwritten, so FinalOutput here is the failing
                    // step's own text.
                    return new ChainResult
                    {
                        Steps = results,
                        FinalOutput = currentOutput,
                        Success = false,
                        FailedAtStep = i
                    };
                }
            }
            catch (Exception ex)
            {
                // This also catches OperationCanceledException, so cancellation ends the chain as
                // a failed step instead of propagating; only the exception message is kept.
                results.Add(new ChainStepResult
                {
                    StepName = stepName,
                    StepIndex = i,
                    Success = false,
                    Error = ex.Message
                });

                // currentOutput is not updated when a step throws, so FinalOutput is the previous
                // step's output, or initialInput if the first step threw.
                return new ChainResult
                {
                    Steps = results,
                    FinalOutput = currentOutput,
                    Success = false,
                    FailedAtStep = i
                };
            }
        }

        // FailedAtStep stays null when every step succeeded.
        return new ChainResult
        {
            Steps = results,
            FinalOutput = currentOutput,
            Success = true
        };
    }

    /// <summary>
    /// Clear all steps
    /// </summary>
    public ChainPromptBuilder Clear()
    {
        _steps.Clear();
        // Resets the default model along with the steps, so text steps added later run without a
        // model unless WithDefaultModel is called again.
        _defaultModel = null;
        return this;
    }

    private class ChainStep
    {
        public string? Name { get; set; }
        /// <summary>
        /// AddStep sets this on every step it creates; a null factory passed in throws inside
        /// ExecuteAsync's try and becomes a failed step.
        /// </summary>
        public Func<string?, PromptBuilder> BuilderFactory { get; set; } = null!;
    }
}

/// <summary>
/// Result of executing a chain
/// </summary>
public class ChainResult
{
    public List<ChainStepResult> Steps { get; set; } = new();
    public string? FinalOutput { get; set; }
    public bool Success { get; set; }
    /// <summary>
    /// The 0-based index of the step that ended the chain, or null on success.
    /// </summary>
    public int? FailedAtStep { get; set; }
}

/// <summary>
/// Result of a single chain step
/// </summary>
public class ChainStepResult
{
    public string StepName { get; set; } = string.Empty;
    public int StepIndex { get; set; }
    /// <summary>
    /// Request and Response are null when the step threw before a response arrived.
    /// </summary>
    public AiRequest? Request { get; set; }
    public AiResponse? Response { get; set; }
    public string? Output { get; set; }
    public bool Success { get; set; }
    public string? Error { get; set; }
}
