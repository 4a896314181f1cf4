using GenerateRequest = OllamaSharp.Models.GenerateRequest;
using TorlaTia.AI.LLM;
using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Models;
using TorlaTia.Entities.AI;
using Xunit;

namespace TorlaTia.Tests;

public class ClientTests
{
    /// <summary>
    /// Uses Llama31 when no model is given; passing a model is how a test reaches a name the server
    /// does not list.
    /// </summary>
    static LLMQuery Ask(string text, Model? model = null) => new LLMQuery() { Query = text, ModelQuerySpecific = model ?? Model.Llama31 };

    /// <summary>
    /// The server knows exactly these three models. "base" is the source that
    /// CheckAndCreateModelAsync copies below, and a generate request for any other name gets a 404.
    /// </summary>
    static Task<StandIn> Server(params (string, string)[] rules) => StandIn.StartAsync(new[] { Model.Llama31.Name, Model.DeepSeekR1_14b.Name, "base" }, rules);

    /// <summary>
    /// Exposes ToOlamaReq so a test can inspect the request a query and options turn into; Request
    /// only returns what that method builds.
    /// </summary>
    class RequestProbe : OllamaServerClient<CoreOptions>
    {
        public RequestProbe() : base("http://127.0.0.1:1/") { }
        public GenerateRequest Request(LLMQuery query, CoreOptions options) => ToOlamaReq(query, options);
    }

    [Fact]
    public async Task QueryAsync_ReturnsWholeAnswer()
    {
        // The rule turns "Say hello" into a two-line reply that arrives in word-sized chunks, so
        // the first assertion shows the chunks are joined back whole, line break included.
        await using var server = await Server((@"Say (\w+)", "You said $1.\nBye."));
        var client = new OllamaServerClient<CoreOptions>(server.Url);

        Assert.Equal("You said hello.\nBye.", await client.QueryAsync(Ask("Say hello"), null));
        // the query's model and temperature, and the options' context, go into the request
        var query = Ask("x");
        query.Temperature = 0.2f;
        var request = new RequestProbe().Request(query, new CoreOptions() { NumCtx = 2048 });
        // Temperature comes from the query and NumCtx from the options, and both end up in
        // request.Options.
        Assert.Equal((Model.Llama31.Name, 0.2f, 2048), (request.Model, request.Options!.Temperature, request.Options.NumCtx));
        // an unknown model's error reaches the caller
        var error = await Assert.ThrowsAnyAsync<Exception>(() => client.QueryAsync(Ask("x", new Model() { Name = "nope" }), null));
        Assert.Contains("404", error.Message);
    }

    [Fact]
    public async Task QueryStreamedAsync_StreamsRemovesReasoningAndStopsRepeats()
    {
        await using var server = await Server(("Think", "<think>Let me\nthink.</think>\nThe answer."), ("Repeat", "Again and again\nAgain and again\nAgain and again\nEnd\n"));
        // With a threshold of 2, the Repeat reply is cut after its third identical line, so its
        // "End" line never reaches the result.
        var client = new OllamaServerClient<CoreOptions>(server.Url) { RepeatedAnswersThreashold = 2 };
        var chunks = new List<string>();

        var query = Ask("Think", Model.DeepSeekR1_14b);
        query.RemoveReasoningFromResult = true;
        // The receiver gets every raw chunk, reasoning included, while the returned text drops the
        // think block and the line break after it.
        Assert.Equal("The answer.", await client.QueryStreamedAsync(query, null, c => { chunks.Add(c); return Task.CompletedTask; }));
        Assert.Equal("<think>Let me\nthink.</think>\nThe answer.", string.Concat(chunks));
        // More than three chunks shows the answer really came in pieces.
        Assert.True(chunks.Count > 3);

        Assert.Equal("Again and again\nAgain and again\nAgain and again\n", await client.QueryStreamedAsync(Ask("Repeat"), null, c => Task.CompletedTask));
    }

    [Fact]
    public async Task CheckAndCreateModelAsync_PullsKeepsAndRecreates()
    {
        await using var server = await Server();
        var client = new OllamaServerClient<CoreOptions>(server.Url);
        var statuses = new List<string>();

        // "pulled" is not on the server, so it is pulled first (hence "pulling layer") and then
        // appears among the local models.
        Assert.True(await client.CheckAndCreateModelAsync("target", "pulled", contextLength: 4096, streamReceiver: statuses.Add));
        Assert.Contains("pulling layer", statuses);
        Assert.Contains((await client.OllamaClient.ListLocalModelsAsync()).Select(m => m.Name), n => n == "pulled");

        statuses.Clear();
        // "target" already exists with a 4096 context, so neither the None option nor the default
        // one streams any status: the model is kept.
        Assert.True(await client.CheckAndCreateModelAsync("target", "base", contextLength: 4096, recreate: BaseClient.RecreateModelOption.None, streamReceiver: statuses.Add));
        Assert.True(await client.CheckAndCreateModelAsync("target", "base", contextLength: 4096, streamReceiver: statuses.Add));
        Assert.Empty(statuses);

        // a wrong context, or Always, recreates the model
        Assert.True(await client.CheckAndCreateModelAsync("target", "base", contextLength: 8192, recreate: BaseClient.RecreateModelOption.None, streamReceiver: statuses.Add));
        Assert.Contains("num_ctx 8192", (await client.OllamaClient.ShowModelAsync(new OllamaSharp.Models.ShowModelRequest() { Model = "target" })).Parameters);
        Assert.Equal("success", statuses.Last());
        statuses.Clear();
        Assert.True(await client.CheckAndCreateModelAsync("target", "base", contextLength: 8192, recreate: BaseClient.RecreateModelOption.Always, streamReceiver: statuses.Add));
        Assert.Equal("success", statuses.Last());
    }

    [Fact]
    public async Task PullModelAsync_ReportsFractions()
    {
        await using var server = await Server();
        var progress = new List<decimal>();

        Assert.True(await new OllamaServerClient<CoreOptions>(server.Url).PullModelAsync("new", p => progress.Add(p.Percent)));
        Assert.Equal(new[] { 0m, 0.5m, 1m }, progress);
    }

    [Fact]
    public async Task NonGenericClient_AnswersQuery()
    {
        await using var server = await Server((@"Say (\w+)", "You said $1."));

        // The non-generic client, built from a Uri, answers through the same rule as the generic
        // one.
        Assert.Equal("You said hi.", await new OllamaServerClient(new Uri(server.Url)).QueryAsync(Ask("Say hi"), null));
    }

    [Fact]
    public async Task OpenWebUI_QueriesProxyWithToken()
    {
        await using var server = await StandIn.StartAsync(new[] { Model.Llama31.Name }, new[] { (@"Say (\w+)", "You said $1.") }, token: "secret");

        var client = new OllamaOpenWebUI(new Uri(server.Url), "secret");
        // The endpoint is the server's authority plus /ollama/api, and the string constructor
        // without a trailing slash gives the same result.
        Assert.Equal("http://" + new Uri(server.Url).Authority + "/ollama/api", client.ApiEndpoint.AbsoluteUri);
        Assert.Equal(client.ApiEndpoint, new OllamaOpenWebUI(server.Url.TrimEnd('/'), "secret").ApiEndpoint);
        Assert.Equal("You said hi.", await client.QueryAsync(Ask("Say hi"), null));
        // A wrong token draws 401 from the proxy path, which surfaces as an exception.
        await Assert.ThrowsAnyAsync<Exception>(() => new OllamaOpenWebUI(new Uri(server.Url), "wrong").QueryAsync(Ask("Say hi"), null));
        await Assert.ThrowsAsync<NotImplementedException>(() => client.PullModelAsync("x"));
    }
}
