using Lorvivio.AIG.Core.Interfaces;
using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Client.Tests;

/// <summary>
/// A provider that fails with an error response a given number of times, then answers "ok".
/// </summary>
public class FlakyProvider : IAiProvider
{
    public int FailuresLeft { get; set; }
    public bool Valid { get; set; } = true;
    public int Calls { get; private set; }

    public bool ValidateConfig(ProviderConfig config) => Valid;

    public Task<AiResponse> SendCompletionAsync(AiRequest request, ProviderConfig config, CancellationToken cancellationToken = default)
    {
        Calls++;
        return Task.FromResult(FailuresLeft-- > 0
            ? new AiResponse { Model = request.Model, Error = new AiError { Message = "busy" } }
            : new AiResponse { Model = request.Model, Content = "ok" });
    }

    public IAsyncEnumerable<AiResponse> SendCompletionStreamAsync(AiRequest request, ProviderConfig config, CancellationToken cancellationToken = default) =>
        AsyncEnumerable.Empty<AiResponse>();
}

/// <summary>
/// A factory that hands out one provider for every name, or throws when it has none.
/// </summary>
public class FixedFactory(IAiProvider? provider) : IProviderFactory
{
    public IAiProvider GetProvider(string providerName) =>
        provider ?? throw new InvalidOperationException($"no provider '{providerName}'");
}
