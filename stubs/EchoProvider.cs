/*
 * Stand-in for a real model provider (a hosted LLM API), which cannot be reached here. It is
 * written only so that the example and the tests can run the client: it answers with the last
 * user message upper-cased.
 */
using System.Runtime.CompilerServices;
using Lorvivio.AIG.Core.Interfaces;
using Lorvivio.AIG.Core.Models;

namespace Lorvivio.AIG.Stubs;

/// <summary>
/// Gives an <see cref="EchoProvider"/> that knows the name it was asked for.
/// </summary>
public class EchoProviderFactory : IProviderFactory
{
    /// <inheritdoc />
    public IAiProvider GetProvider(string providerName) => new EchoProvider(providerName);
}

/// <summary>
/// Answers with the content of the request's last "user" message, upper-cased.
/// </summary>
public class EchoProvider : IAiProvider
{
    private readonly string _name;

    /// <summary>
    /// Creates a provider answering under the given name.
    /// </summary>
    public EchoProvider(string name)
    {
        _name = name;
    }

    /// <inheritdoc />
    public bool ValidateConfig(ProviderConfig config) => config.MaxRetries >= 0;

    /// <inheritdoc />
    public Task<AiResponse> SendCompletionAsync(AiRequest request, ProviderConfig config, CancellationToken cancellationToken = default)
    {
        return Task.FromResult(Answer(request, Reply(request)));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<AiResponse> SendCompletionStreamAsync(
        AiRequest request,
        ProviderConfig config,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        foreach (var word in Reply(request).Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            await Task.Yield();
            cancellationToken.ThrowIfCancellationRequested();
            yield return Answer(request, word);
        }
    }

    private static string Reply(AiRequest request) =>
        request.Messages.LastOrDefault(m => m.Role == "user")?.Content.ToUpperInvariant() ?? string.Empty;

    private AiResponse Answer(AiRequest request, string content) => new()
    {
        Id = Guid.NewGuid().ToString(),
        Model = request.Model,
        Provider = _name,
        Content = content
    };
}
