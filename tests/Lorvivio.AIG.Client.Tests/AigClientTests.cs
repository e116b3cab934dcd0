/*
 * Checks AigClient's routing, retries, error handling, streaming and multi-provider sending, plus
 * the model-string parser. Requests go either to EchoProviderFactory providers, which echo the
 * last user message upper-cased, or through FixedFactory to a FlakyProvider whose Calls counter
 * shows how often the client asked it. Failures are expected as responses with an Error rather
 * than as exceptions.
 */
using Lorvivio.AIG.Client.Builders;
using Lorvivio.AIG.Client.Configuration;
using Lorvivio.AIG.Core.Extensions;
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Stubs;
using Xunit;

namespace Lorvivio.AIG.Client.Tests;

public class AigClientTests
{
    private static AiRequest Request(string model, string text = "hi there") =>
        new PromptBuilder().WithModel(model).AddUserMessage(text).Build();

    /// <summary>
    /// Only "echo" gets a config, so any other provider name has none unless a test passes a
    /// ProviderConfig explicitly.
    /// </summary>
    private static AigClientOptions Options(bool retries = true) =>
        new() { EnableRetries = retries, ProviderConfigs = { ["echo"] = new ProviderConfig { MaxRetries = 2 } } };

    [Fact]
    public async Task SendAsync_RoutesByProvider_AndReportsAMissingConfig()
    {
        var client = new AigClient(new EchoProviderFactory(), Options());

        var response = await client.SendAsync(Request("echo/m"));
        Assert.Equal("echo", response.Provider);
        Assert.Equal("HI THERE", response.GetTextContent());

        var provider = new FlakyProvider();
        var missing = await new AigClient(new FixedFactory(provider), Options()).SendAsync(Request("other/m"));
        Assert.Contains("No configuration found for provider 'other'", missing.Error!.Message);
        // A missing config must stop the request before the provider is called, so Calls stays 0.
        Assert.Equal(0, provider.Calls);
    }

    [Fact]
    public async Task SendAsync_WithConfig_RetriesValidatesAndCatches()
    {
        var config = new ProviderConfig { MaxRetries = 2 };

        var flaky = new FlakyProvider { FailuresLeft = 1 };
        // The explicit config is used even though "x" has no entry in the options. One "busy"
        // answer followed by one "ok" answer makes two calls.
        var retried = await new AigClient(new FixedFactory(flaky), Options()).SendAsync(Request("x/m"), config);
        Assert.Equal("ok", retried.GetTextContent());
        Assert.Equal(2, flaky.Calls);

        var once = new FlakyProvider { FailuresLeft = 2 };
        // With retries disabled, the first "busy" response is returned as it is, even though
        // MaxRetries is 2.
        var failed = await new AigClient(new FixedFactory(once), Options(retries: false)).SendAsync(Request("x/m"), config);
        Assert.Equal("busy", failed.Error!.Message);
        Assert.Equal(1, once.Calls);

        var invalid = await new AigClient(new FixedFactory(new FlakyProvider { Valid = false }), Options()).SendAsync(Request("x/m"), config);
        Assert.Equal("Invalid provider configuration", invalid.Error!.Message);

        // FixedFactory(null) throws from GetProvider, and the client must turn that exception into
        // an error response prefixed "Request failed: ".
        var thrown = await new AigClient(new FixedFactory(null), Options()).SendAsync(Request("x/m"), config);
        Assert.Equal("Request failed: no provider 'x'", thrown.Error!.Message);
    }

    [Fact]
    public async Task SendStreamAsync_PassesChunksInOrder_AndOneErrorChunk()
    {
        var client = new AigClient(new EchoProviderFactory(), Options());

        // "one two three" upper-cased and split at spaces gives three chunks, in order.
        var chunks = await client.SendStreamAsync(Request("echo/m", "one two three")).ToListAsync();
        Assert.Equal(new[] { "ONE", "TWO", "THREE" }, chunks.Select(c => c.GetTextContent()));

        var errors = await client.SendStreamAsync(Request("none/m")).ToListAsync();
        Assert.NotNull(Assert.Single(errors).Error);

        // MaxRetries -1 fails EchoProvider.ValidateConfig, which must yield a single error chunk
        // rather than an exception.
        var invalid = await client.SendStreamAsync(Request("echo/m"), new ProviderConfig { MaxRetries = -1 }).ToListAsync();
        Assert.Equal("Invalid provider configuration", Assert.Single(invalid).Error!.Message);
    }

    [Fact]
    public async Task SendMultiAsync_AnswersEveryEntryInOrder()
    {
        var client = new AigClient(new EchoProviderFactory(), Options());
        // "bad" has no slash, so parsing it throws, yet that entry must still get its own error
        // response in its place.
        var request = new PromptBuilder().WithModels("none/a", "bad", "echo/b").AddUserMessage("hi").Build();

        var multi = await client.SendMultiAsync(request);

        Assert.Equal(new[] { "none/a", "bad", "echo/b" }, multi.Responses.Select(r => r.Model));
        Assert.Contains("No configuration found", multi.Responses[0].Error!.Message);
        Assert.StartsWith("Request failed:", multi.Responses[1].Error!.Message);
        Assert.True(multi.HasSuccess);
        Assert.Same(multi.Responses[2], multi.FirstSuccess);

        // A request built with WithModel rather than WithModels must make SendMultiAsync throw.
        await Assert.ThrowsAsync<ArgumentException>(() => client.SendMultiAsync(Request("echo/m")));
    }

    [Fact]
    public void ParseProviderModel_SplitsAtTheFirstSlash()
    {
        Assert.Equal(("a", "b/c"), "a/b/c".ParseProviderModel());
        Assert.Throws<ArgumentException>(() => "plain".ParseProviderModel());
        // "/m" is rejected because the slash is at index 0, and "p/" because the slash is the last
        // character.
        Assert.Throws<ArgumentException>(() => "/m".ParseProviderModel());
        Assert.Throws<ArgumentException>(() => "p/".ParseProviderModel());
    }
}
