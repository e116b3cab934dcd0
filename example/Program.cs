// Runs every job of the client once on the text given as arguments, against the stand-in provider.
using Lorvivio.AIG.Client;
using Lorvivio.AIG.Client.Builders;
using Lorvivio.AIG.Client.Configuration;
using Lorvivio.AIG.Core.Extensions;
using Lorvivio.AIG.Core.Models;
using Lorvivio.AIG.Stubs;

var text = args.Length > 0 ? string.Join(' ', args) : "hello from the example";

// Only "echo" and "backup" get a config, so step 5's "none/large" entry comes back as an error
// response instead of text.
var options = new AigClientOptions();
options.ProviderConfigs["echo"] = new ProviderConfig { MaxRetries = 1 };
options.ProviderConfigs["backup"] = new ProviderConfig();
var client = new AigClient(new EchoProviderFactory(), options);

// 1. Build a request.
var request = new PromptBuilder()
    .WithModel("echo/small")
    .AddSystemMessage("You repeat what you are told.")
    .AddUserMessage(text)
    .WithTemperature(0.2f)
    .WithMaxTokens(100)
    .WithStopSequences("END")
    .Build();
Console.WriteLine($"1. request: {request.Model}, {request.Messages.Count} messages, temperature {request.Temperature}");

// 2. Send by "provider/model".
var response = await client.SendAsync(request);
// The reply is the last user message upper-cased, so the default text prints "echo: HELLO FROM THE
// EXAMPLE".
Console.WriteLine($"2. send: {response.Provider}: {response.GetTextContent()}");

// 3. Send with an explicit config.
response = await client.SendAsync(request, new ProviderConfig { MaxRetries = 0 });
Console.WriteLine($"3. send with config: {response.GetTextContent()}");

// 4. Stream.
Console.Write("4. stream:");
// Each chunk carries one space-separated word of the upper-cased reply, so the default text prints
// [HELLO] [FROM] [THE] [EXAMPLE]. An error chunk has no content and prints its message instead.
await foreach (var chunk in client.SendStreamAsync(request))
{
    Console.Write($" [{chunk.GetTextContent() ?? chunk.Error?.Message}]");
}
Console.WriteLine();

// 5. Several providers in order; "none" has no config.
var multi = await client.SendMultiAsync(new PromptBuilder()
    .WithModels("echo/small", "none/large", "backup/medium")
    .AddUserMessage(text)
    .Build());
Console.WriteLine("5. multi:");
foreach (var r in multi.Responses)
{
    Console.WriteLine($"   {r.Model}: {r.GetTextContent() ?? r.Error?.Message}");
}
Console.WriteLine($"   success: {multi.HasSuccess}, first: {multi.FirstSuccess?.Model}");

// 6. A chain of prompts.
var chain = await new ChainPromptBuilder()
    .WithDefaultModel("echo/small")
    .AddStep("draft", "Write about this")
    .AddStep("review", "Review this")
    .ExecuteAsync(client, text);
Console.WriteLine("6. chain:");
foreach (var step in chain.Steps)
{
    // Each step's prompt is its instruction, a blank line, "Input:" and the previous output. With
    // the default text, "draft" prints WRITE ABOUT THIS |  | INPUT: | HELLO FROM THE EXAMPLE,
    // because every line ending becomes " | ".
    Console.WriteLine($"   {step.StepName}: {step.Success}: {(step.Output ?? step.Error)?.ReplaceLineEndings(" | ")}");
}
Console.WriteLine($"   final: {chain.FinalOutput?.ReplaceLineEndings(" | ")}");
