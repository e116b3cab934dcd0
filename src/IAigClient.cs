using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Client;

/// <summary>
/// Interface for the AI Gateway client
/// </summary>
public interface IAigClient
{
    /// <summary>
    /// Send a request to the AI model
    /// </summary>
    Task<AiResponse> SendAsync(AiRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a request with direct provider configuration (local mode)
    /// </summary>
    Task<AiResponse> SendAsync(AiRequest request, ProviderConfig providerConfig, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a streaming request
    /// </summary>
    IAsyncEnumerable<AiResponse> SendStreamAsync(AiRequest request, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a streaming request with direct provider configuration (local mode)
    /// </summary>
    IAsyncEnumerable<AiResponse> SendStreamAsync(AiRequest request, ProviderConfig providerConfig, CancellationToken cancellationToken = default);

    /// <summary>
    /// Send a request to multiple providers and get all responses
    /// </summary>
    Task<MultiProviderResponse> SendMultiAsync(AiRequest request, CancellationToken cancellationToken = default);
}
