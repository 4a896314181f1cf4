using TorlaTia.AI.LLM;
using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Clients.Options;
using TorlaTia.AI.LLM.Models;
using Xunit;
using static TorlaTia.AI.LLM.SummarizationInMindMap;

namespace TorlaTia.Tests;

public class SummarizationTests
{
    // ten words a window, windows start at words 0, 9 and 18
    static readonly Model Tiny = new Model() { Name = "tiny", ContextLenght = 10 };
    /// <summary>
    /// Twenty-five words, w0 to w24, so each word's number is its index and names the window it
    /// starts.
    /// </summary>
    static readonly string Text = string.Join(" ", Enumerable.Range(0, 25).Select(i => $"w{i}"));

    /// <summary>
    /// Captures the requested bullet count and the window's first word; the reply "- $2 ($1)"
    /// echoes both, showing which window asked for how many.
    /// </summary>
    const string Bullets = @"at most (\d+) bullet points.*Answer with the bullet points only.*Text:\n(\S+)";
    const string Json = @"at most (\d+) bullet points.*Answer with JSON only.*Text:\n";
    const string Fix = @"Rewrite the text below as valid JSON.*Text:\n";

    static Task<StandIn> Server(params (string, string)[] rules) => StandIn.StartAsync(new[] { Tiny.Name, Model.Llama31.Name }, rules);

    [Fact]
    public async Task SummarizeAsync_AsksEachWindowForItsShareOfBullets()
    {
        await using var server = await Server((Bullets, "- $2 ($1)"));
        var summarization = new Summarization(new OllamaServerClient<SummaryOptions>(server.Url));

        // Six bullets over three windows is two each, while the two-word text stays one window and
        // asks for all six.
        Assert.Equal("- w0 (2)\n- w9 (2)\n- w18 (2)", await summarization.SummarizeAsync(Text, 6, Tiny, LLMQuery.Languages.Czech, null));
        // a single short text is one window
        Assert.Equal("- w0 (6)", await summarization.SummarizeAsync("w0 w1", 6, Tiny, LLMQuery.Languages.Czech, null));
    }

    [Fact]
    public async Task SummarizeStreamedAsync_ForwardsChunks()
    {
        await using var server = await Server((Bullets, "- $2 ($1)"));
        var summarization = new Summarization(new OllamaServerClient<SummaryOptions>(server.Url));
        var chunks = new List<string>();

        // Three bullets over three windows gives one each.
        string result = await summarization.SummarizeStreamedAsync(Text, 3, Tiny, LLMQuery.Languages.English, c => { chunks.Add(c); return Task.CompletedTask; });
        Assert.Equal("- w0 (1)\n- w9 (1)\n- w18 (1)", result);
        // the windows' answers reach the receiver on their own lines
        Assert.Equal(result, string.Concat(chunks));
    }

    [Fact]
    public async Task SummarizeToJsonAsync_ParsesFixesAndSummarizesAgain()
    {
        // Rules are passed in order, so the specific patterns sit before the general ones. w0's
        // reply has leading prose and a trailing comma yet still parses; w9's reply matches the
        // "broken" fix rule; w18's fix attempt fails again.
        await using var server = await Server(
            (Fix + "(broken)", "{\"sumarizace\":[{\"titulek\":\"fixed\",\"shrnuti\":\"$1\"}]}"),
            (Fix, "still broken"),
            (Json + "w9", "broken answer"),
            (Json + "w18", "hopeless"),
            (Json + @"(\S+)", "Here it is: {\"sumarizace\":[{\"titulek\":\"$2\",\"shrnuti\":\"s\"},]}"));
        var summarization = new Summarization(new OllamaServerClient<SummaryOptions>(server.Url));

        // w9's answer is fixed by the model, w18's stays broken and adds no items
        var result = await summarization.SummarizeToJsonAsync(Text, 6, Tiny);
        Assert.Equal(new[] { "w0", "fixed" }, result.sumarizace.Select(i => i.titulek));
        // The second argument is the separator, and each summary is closed with a period.
        Assert.Equal("- w0: s.|- fixed: broken.", result.ToPlainText("|", true));

        // three items for one bullet are summarized again, into one window
        result = await summarization.SummarizeToJsonAsync("w0 w1 w2 w3 w4 w5 w6 w7 w8 w10 w11 w12 w13 w14 w15 w16 w17 w19 w20", 1, Tiny, allowSummaryOfSummary: true);
        Assert.Equal("-", Assert.Single(result.sumarizace).titulek);
    }

    [Fact]
    public async Task MindMap_OneAnswerPerWindow()
    {
        // Default options produce a prompt about contract parties with a sub-bullet, while the
        // General content type asks for the main topic.
        await using var server = await Server((@"mind map .*contract parties.*Text:\n(\S+)", "- $1\n  - strany"), (@"mind map .*main topic.*Text:\n(\S+)", "- $1"));
        var mindMap = new SummarizationInMindMap(new OllamaServerClient<SummarizationInMindMapOptions>(server.Url));
        var chunks = new List<string>();

        Assert.Equal("- w0\n  - strany\n- w9\n  - strany\n- w18\n  - strany",
            await mindMap.SummarizeAsync(Text, new SummarizationInMindMapOptions(), Tiny, LLMQuery.Languages.Czech));
        Assert.Equal("- w0\n- w9\n- w18", await mindMap.SummarizeStreamedAsync(Text,
            new SummarizationInMindMapOptions() { contentType = SummarizationInMindMapOptions.ContentTypeEnum.General },
            Tiny, LLMQuery.Languages.Czech, c => { chunks.Add(c); return Task.CompletedTask; }));
        Assert.Equal("- w0\n- w9\n- w18", string.Concat(chunks));
    }
}
