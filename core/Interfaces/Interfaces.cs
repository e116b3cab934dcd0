using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Core.Interfaces;

/// <summary>
/// A model provider that answers chat-completion requests; supplied by the library's caller.
/// </summary>
public interface IAiProvider
{
    /// <summary>
    /// Whether the provider can work with this configuration.
    /// </summary>
    bool ValidateConfig(ProviderConfig config);

    /// <summary>
    /// Sends a request and returns the whole answer.
    /// </summary>
    Task<AiResponse> SendCompletionAsync(AiRequest request, ProviderConfig config, CancellationToken cancellationToken = default);

    /// <summary>
    /// Sends a request and yields the answer chunk by chunk.
    /// </summary>
    IAsyncEnumerable<AiResponse> SendCompletionStreamAsync(AiRequest request, ProviderConfig config, CancellationToken cancellationToken = default);
}

/// <summary>
/// Gives the provider for a provider name; supplied by the library's caller.
/// </summary>
public interface IProviderFactory
{
    /// <summary>
    /// Returns the provider registered under providerName.
    /// </summary>
    IAiProvider GetProvider(string providerName);
}
