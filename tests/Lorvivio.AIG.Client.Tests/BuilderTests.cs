/*
 * Checks that PromptBuilder carries its settings into the request and rejects incomplete requests.
 * Also checks that ChainPromptBuilder runs its steps through an AigClient in order, feeding each
 * output forward and stopping at the first failure.
 */
using Lorvivio.AIG.Client.Builders;
using Lorvivio.AIG.Client.Configuration;
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Stubs;
using Xunit;

namespace Lorvivio.AIG.Client.Tests;

public class BuilderTests
{
    /// <summary>
    /// Only "echo" is configured, so a step sent to any other provider fails.
    /// </summary>
    private static AigClient EchoClient() =>
        new(new EchoProviderFactory(), new AigClientOptions { ProviderConfigs = { ["echo"] = new ProviderConfig() } });

    [Fact]
    public void Build_CarriesModelMessagesAndSettings_AndChecksModelAndMessage()
    {
        var request = new PromptBuilder()
            .WithModel("echo/m")
            .AddSystemMessage("s")
            .AddUserMessage("u")
            .AddAssistantMessage("a")
            .WithTemperature(0.5f)
            .WithStopSequences("END")
            .WithProviderOption("k", 1)
            .Build();

        Assert.Equal("echo/m", request.Model);
        Assert.Equal(new[] { "system:s", "user:u", "assistant:a" }, request.Messages.Select(m => $"{m.Role}:{m.Content}"));
        Assert.Equal(0.5f, request.Temperature);
        Assert.Equal(new[] { "END" }, request.Stop);
        Assert.Equal(1, request.ProviderOptions!["k"]);

        // With several models, the first one becomes the request's Model.
        Assert.Equal("a/1", new PromptBuilder().WithModels("a/1", "b/2").AddUserMessage("u").Build().Model);
        Assert.Throws<InvalidOperationException>(() => new PromptBuilder().AddUserMessage("u").Build());
        Assert.Throws<InvalidOperationException>(() => new PromptBuilder().WithModel("a/1").Build());
    }

    [Fact]
    public async Task Chain_FeedsEachOutputIntoTheNextStep()
    {
        var result = await new ChainPromptBuilder()
            .WithDefaultModel("echo/m")
            .AddStep("one", "first")
            .AddStep("two", "second")
            .ExecuteAsync(EchoClient(), "in");

        Assert.True(result.Success);
        // Step one sends "first\n\nInput:\nin" and gets it back upper-cased. Step two wraps that
        // output the same way, so both earlier texts end up upper-cased inside the final output.
        Assert.Equal("second\n\nInput:\nFIRST\n\nINPUT:\nIN", result.Steps[1].Request!.Messages.Last().Content);
        Assert.Equal("SECOND\n\nINPUT:\nFIRST\n\nINPUT:\nIN", result.FinalOutput);
    }

    [Fact]
    public async Task Chain_StopsAtTheFirstFailedStep()
    {
        // The unconfigured second step fails, so the third step's factory, which would throw, is
        // never called. FailedAtStep is the zero-based index 1.
        var failed = await new ChainPromptBuilder()
            .AddStep("ok", _ => new PromptBuilder().WithModel("echo/m").AddUserMessage("x"))
            .AddStep("unconfigured", _ => new PromptBuilder().WithModel("none/m").AddUserMessage("x"))
            .AddStep("never", _ => throw new InvalidOperationException())
            .ExecuteAsync(EchoClient());
        Assert.Equal(1, failed.FailedAtStep);
        Assert.Equal(2, failed.Steps.Count);
        Assert.False(failed.Steps[1].Success);

        // With no model and no default, the only step fails, and FinalOutput falls back to the
        // chain's input "in".
        var noModel = await new ChainPromptBuilder().AddStep("text", "x").ExecuteAsync(EchoClient(), "in");
        Assert.Equal(0, noModel.FailedAtStep);
        Assert.Equal("in", noModel.FinalOutput);
        Assert.NotNull(noModel.Steps[0].Error);

        // A chain with no steps throws instead of returning an empty result.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ChainPromptBuilder().ExecuteAsync(EchoClient()));
    }
}
