/*
 * Routes chat-completion requests to a provider chosen by the provider part of a "provider/model"
 * string, with settings looked up in the client options or passed in directly. The
 * configuration-lookup overloads of SendAsync and SendStreamAsync delegate to the explicit-config
 * overloads, which get the provider from the factory, validate the config and then call it once,
 * retry it, or stream it. SendMultiAsync walks a list of model strings in order, reusing the
 * explicit-config SendAsync for each one, and collects every response. Most failures come back as
 * AiResponse objects with Error set rather than as exceptions.
 */
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Lorvivio.AIG.Client.Configuration;
using Lorvivio.AIG.Core.Extensions;
using Lorvivio.AIG.Core.Interfaces;
using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Client;

/// <summary>
/// Main client for AI provider interactions. Handles provider selection, retries, and multi-provider requests.
/// </summary>
public class AigClient : IAigClient
{
    /// <summary>
    /// Resolves a provider name to an IAiProvider instance on every request.
    /// </summary>
    private readonly IProviderFactory _providerFactory;
    /// <summary>
    /// Supplies the per-provider configs keyed by provider name and the global retry switch.
    /// </summary>
    private readonly AigClientOptions _options;
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    
    /// <summary>
    /// Initializes a new instance of the <see cref="AigClient"/> class.
    /// </summary>
    /// <param name="providerFactory">Factory for creating provider instances</param>
    /// <param name="options">Client configuration options</param>
    public AigClient(IProviderFactory providerFactory, AigClientOptions options)
    {
        // Both dependencies are required, so a null fails at construction instead of on the first
        // request.
        _providerFactory = providerFactory ?? throw new ArgumentNullException(nameof(providerFactory));
        _options = options ?? throw new ArgumentNullException(nameof(options));
    }

    /// <summary>
    /// Sends a completion request to an AI provider. The provider is determined by the Model parameter using the
    /// format "provider/model" (e.g., "openai/gpt-4o"). Configuration must be provided in AigClientOptions.
    /// </summary>
    /// <param name="request">The AI request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The AI response</returns>
    public async Task<AiResponse> SendAsync(AiRequest request, CancellationToken cancellationToken = default)
    {
        // Only the provider part selects the config, so two models from the same provider share
        // one ProviderConfig.
        var (providerName, _) = request.Model.ParseProviderModel();
        
        // Get configuration from options
        if (!_options.ProviderConfigs.TryGetValue(providerName, out var config))
        {
            // A missing config is reported as an error response with a fresh Id instead of an
            // exception, and Provider is left unset.
            return new AiResponse
            {
                Id = Guid.NewGuid().ToString(),
                Model = request.Model,
                Error = new AiError { Message = $"No configuration found for provider '{providerName}'. Please configure provider in AigClientOptions." }
            };
        }
        
        return await SendAsync(request, config, cancellationToken);
    }

    /// <summary>
    /// Sends a completion request to an AI provider with explicit configuration.
    /// </summary>
    /// <param name="request">The AI request</param>
    /// <param name="providerConfig">Provider configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The AI response</returns>
    public async Task<AiResponse> SendAsync(AiRequest request, ProviderConfig providerConfig, CancellationToken cancellationToken = default)
    {
        // The provider is still taken from request.Model, so an explicit config only supplies
        // settings and does not change which provider handles the call.
        string providerName = request.Model.ParseProviderModel().ProviderName;
        
        try
        {
            // This call is inside the try, so a failure in the factory, validation or provider
            // becomes an error response prefixed "Request failed:".
            var provider = _providerFactory.GetProvider(providerName);
            
            if (!provider.ValidateConfig(providerConfig))
            {
                return new AiResponse
                {
                    Id = Guid.NewGuid().ToString(),
                    Model = request.Model,
                    Error = new AiError { Message = "Invalid provider configuration" }
                };
            }
            
            // Handle retries
            if (_options.EnableRetries)
            {
                // The lambda calls SendCompletionAsync again on each attempt, and the retry count
                // comes from the provider's config, not from the client options.
                return await ExecuteWithRetryAsync(() => 
                    provider.SendCompletionAsync(request, providerConfig, cancellationToken),
                    providerConfig.MaxRetries,
                    cancellationToken);
            }
            
            // With retries disabled the provider gets a single call, and any error response is
            // returned as is.
            return await provider.SendCompletionAsync(request, providerConfig, cancellationToken);
        }
        catch (Exception ex)
        {
            return new AiResponse
            {
                Id = Guid.NewGuid().ToString(),
                Model = request.Model,
                Provider = providerName,
                Error = new AiError { Message = $"Request failed: {ex.Message}" }
            };
        }
    }

    /// <summary>
    /// Sends a request to multiple providers in the order specified and returns all responses.
    /// </summary>
    /// <param name="request">The AI request containing the Order parameter with provider/model list</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Multi-provider response containing all results</returns>
    public async Task<MultiProviderResponse> SendMultiAsync(AiRequest request, CancellationToken cancellationToken = default)
    {
        // Unlike the other entry points, a missing or empty Order is thrown as an
        // ArgumentException instead of returned as an error response.
        if (request.Order == null || !request.Order.Any())
        {
            throw new ArgumentException("Request must have Order parameter set for multi-provider requests", nameof(request));
        }

        // Providers are called one after another, so the total time includes every provider's
        // retries and backoff delays.
        var stopwatch = Stopwatch.StartNew();
        var responses = new List<AiResponse>();
        
        // Process each provider in the order specified
        foreach (var modelString in request.Order)
        {
            // Each entry gets its own request copied from the caller's, with only Model replaced
            // and Stream forced off. Any exception in one entry is recorded for that entry, so
            // later entries still run.
            try
            {
                // Parse provider from the order string
                var (providerName, _) = modelString.ParseProviderModel();
                
                // Get configuration for this provider
                if (!_options.ProviderConfigs.TryGetValue(providerName, out var config))
                {
                    responses.Add(new AiResponse
                    {
                        Id = Guid.NewGuid().ToString(),
                        Model = modelString,
                        Provider = providerName,
                        Error = new AiError { Message = $"No configuration found for provider '{providerName}'" }
                    });
                    // Skips the send for an unconfigured provider but keeps its error entry, so
                    // responses stay aligned with Order.
                    continue;
                }
                
                // Create a request for this specific provider/model
                var providerRequest = new AiRequest
                {
                    Model = modelString,
                    Messages = request.Messages,
                    Temperature = request.Temperature,
                    MaxTokens = request.MaxTokens,
                    TopP = request.TopP,
                    TopK = request.TopK,
                    Stream = false, // Multi-provider doesn't support streaming
                    RepetitionPenalty = request.RepetitionPenalty,
                    FrequencyPenalty = request.FrequencyPenalty,
                    PresencePenalty = request.PresencePenalty,
                    Stop = request.Stop,
                    System = request.System,
                    ProviderOptions = request.ProviderOptions
                };
                
                // Send request to this provider
                var response = await SendAsync(providerRequest, config, cancellationToken);
                // Errors from SendAsync arrive here as responses, not exceptions, so they are
                // added like successes.
                responses.Add(response);
            }
            catch (Exception ex)
            {
                // This fallback entry has no Provider value, unlike the missing-config entry.
                responses.Add(new AiResponse
                {
                    Id = Guid.NewGuid().ToString(),
                    Model = modelString,
                    Error = new AiError { Message = $"Request failed: {ex.Message}" }
                });
            }
        }

        stopwatch.Stop();

        // Create the multi-provider response
        var firstSuccess = responses.FirstOrDefault(r => r.Error == null && !string.IsNullOrEmpty(r.GetTextContent()));
        
        // A response counts as a success only if it has no Error and its text content is
        // non-empty. FirstSuccess is the earliest such response in Order sequence, or null if
        // there is none.
        return new MultiProviderResponse
        {
            Responses = responses,
            TotalDurationMs = stopwatch.ElapsedMilliseconds,
            HasSuccess = firstSuccess != null,
            FirstSuccess = firstSuccess
        };
    }
    
    /// <summary>
    /// Runs action up to maxRetries + 1 times. It returns the first response whose Error is null,
    /// otherwise the last error response, otherwise a synthesized failure.
    /// </summary>
    private async Task<AiResponse> ExecuteWithRetryAsync(Func<Task<AiResponse>> action, int maxRetries, CancellationToken cancellationToken)
    {
        AiResponse? lastResponse = null;
        Exception? lastException = null;
        
        // With maxRetries 2 there are up to three calls. A negative value makes no calls and falls
        // through to the "Unknown error" response.
        for (int attempt = 0; attempt <= maxRetries; attempt++)
        {
            try
            {
                lastResponse = await action();
                
                // Only Error is checked here, so a response with no error but empty content still
                // ends the retries.
                if (lastResponse.Error == null)
                {
                    return lastResponse;
                }
                
                if (attempt < maxRetries)
                {
                    // The backoff doubles from 100 ms, giving 100, 200 and 400 ms after attempts
                    // 0, 1 and 2. No delay follows the last attempt.
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Pow(2, attempt) * 100), cancellationToken);
                }
            }
            catch (Exception ex)
            {
                lastException = ex;
                
                if (attempt < maxRetries)
                {
                    await Task.Delay(TimeSpan.FromMilliseconds(Math.Pow(2, attempt) * 100), cancellationToken);
                }
            }
        }
        
        // An error response from an earlier attempt takes precedence over an exception from a
        // later one. The exception message is used only when no attempt returned a response.
        return lastResponse ?? new AiResponse
        {
            Id = Guid.NewGuid().ToString(),
            Error = new AiError { Message = $"All retries failed. Last error: {lastException?.Message ?? "Unknown error"}" }
        };
    }

    /// <summary>
    /// Sends a streaming completion request. The provider is determined by the Model parameter using the
    /// format "provider/model" (e.g., "openai/gpt-4o"). Configuration must be provided in AigClientOptions.
    /// </summary>
    /// <param name="request">The AI request</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Streaming response chunks</returns>
    public async IAsyncEnumerable<AiResponse> SendStreamAsync(
        AiRequest request, 
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        // Mirrors SendAsync: only the provider part picks the config, and a missing config ends
        // the stream after one error chunk.
        var (providerName, _) = request.Model.ParseProviderModel();
        
        // Get configuration from options
        if (!_options.ProviderConfigs.TryGetValue(providerName, out var config))
        {
            yield return new AiResponse
            {
                Id = Guid.NewGuid().ToString(),
                Model = request.Model,
                Error = new AiError { Message = $"No configuration found for provider '{providerName}'" }
            };
            // Stops the iterator so the caller sees exactly one chunk for a missing config.
            yield break;
        }
        
        // Chunks from the explicit-config overload are passed through unchanged and in order.
        await foreach (var chunk in SendStreamAsync(request, config, cancellationToken))
        {
            yield return chunk;
        }
    }

    /// <summary>
    /// Sends a streaming completion request with explicit configuration.
    /// </summary>
    /// <param name="request">The AI request</param>
    /// <param name="providerConfig">Provider configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Streaming response chunks</returns>
    public async IAsyncEnumerable<AiResponse> SendStreamAsync(
        AiRequest request, 
        ProviderConfig providerConfig, 
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        var (providerName, _) = request.Model.ParseProviderModel();
        // There is no try/catch in this overload, so exceptions from the factory, validation or
        // provider stream reach the code enumerating the results instead of becoming error chunks.
        var provider = _providerFactory.GetProvider(providerName);
        
        if (!provider.ValidateConfig(providerConfig))
        {
            yield return new AiResponse
            {
                Id = Guid.NewGuid().ToString(),
                Model = request.Model,
                Error = new AiError { Message = "Invalid provider configuration" }
            };
            // A failed validation yields one error chunk, and the provider is never called.
            yield break;
        }
        
        // Stream responses
        await foreach (var chunk in provider.SendCompletionStreamAsync(request, providerConfig, cancellationToken))
        {
            // Each chunk is yielded as the provider produces it, so cancellation and backpressure
            // follow the caller's enumeration.
            yield return chunk;
        }
    }
}
