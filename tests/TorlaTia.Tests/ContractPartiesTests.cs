using TorlaTia.AI.LLM;
using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Models;
using TorlaTia.Entities.AI;
using TorlaTia.Util;
using Xunit;
using Parsed = TorlaTia.AI.LLM.ContractParties.Parsed;
using LLMUtil = TorlaTia.AI.LLM.Util;

namespace TorlaTia.Tests;

public class ContractPartiesTests
{
    // twelve words a window: the second window starts at B1
    static readonly Model Tiny = new Model() { Name = "tiny", ContextLenght = 12 };
    const string TwoWindows = "A1 x x x x x x x x x x B1 y y y y y y y y";
    const string Parties = "Find the parties of the contract below.*Contract:\n";

    static Task<StandIn> Server() => StandIn.StartAsync(new[] { Tiny.Name, Model.Llama31.Name, Model.Bespoke_Minicheck.Name }, new[]
    {
        (Parties + "A1", "{\"zadavatel\":{\"název\":\"Obec\",\"IČO\":\"00231371\"},\"dodavatel\":[{\"název\":\"Novák\",\"IČO\":\"27082440\"}]}"),
        (Parties + "B1", "no json"),
        (Parties + "E1", "{\"zadavatel\":{},\"dodavatel\":[]}"),
        ("Rewrite the text below as valid JSON.*Text:\nno json", "{\"zadavatel\":{\"DIČ\":\"CZ00231371\"},\"dodavatel\":[{\"IČ\":\"27082440\"},{\"IČO\":\"25596641\"}]}"),
        ("Claim: Obec, IČO:00231371 je kupující", "Yes"),
        ("Claim:", "No"),
        ("ISO 639-1 code.*Text:\nSmlouva", "CS\n"),
        ("ISO 639-1 code", "The text is Czech."),
    });

    static OllamaServerClient<CoreOptions> Client(StandIn server) => new OllamaServerClient<CoreOptions>(server.Url);

    [Fact]
    public async Task FindContractPartiesRawAsync_OneReadingPerWindowWithAIFix()
    {
        await using var server = await Server();

        // One reading per window: the second is the rewritten answer, where one supplier number
        // comes from IČ and the other from IČO.
        var readings = await new ContractParties(Client(server)).FindContractPartiesRawAsync(TwoWindows, model: Tiny);
        Assert.Equal(2, readings.Count);
        Assert.Equal("Obec", readings[0]!.objednatel.Nazev);
        // the second answer was no JSON: the model fixed it
        Assert.Equal(new[] { "27082440", "25596641" }, readings[1]!.poskytovatele.Select(p => p.GetOnlyIco()));
    }

    [Fact]
    public async Task FindContractPartiesAsync_MergesReadings()
    {
        await using var server = await Server();
        var parties = new ContractParties(Client(server));

        var merged = await parties.FindContractPartiesAsync(TwoWindows, model: Tiny);
        // The merged buyer has its number in ICO even though the second reading gave it only as
        // DIČ, and Novák's 27082440, found in both windows, appears once.
        Assert.Equal("00231371", merged!.objednatel.ICO);
        Assert.Equal(new[] { "27082440", "25596641" }, merged.poskytovatele.Select(p => p.ICO));
        // a single reading is returned whole; all empty gives null
        Assert.Equal("Novák", (await parties.FindContractPartiesAsync("A1 x", model: Tiny))!.poskytovatele.Single().Nazev);
        // E1's answer has an empty buyer and no suppliers.
        Assert.Null(await parties.FindContractPartiesAsync("E1 x", model: Tiny));
    }

    [Fact]
    public async Task DoubleCheckParties_TriesRoleWordsOfTheContract()
    {
        await using var server = await Server();
        var parties = new ContractParties(Client(server));
        const string contract = "Objednatel Obec, IČO: 00231371, dále jen kupující. Zhotovitel Novák.";

        Assert.True(await parties.DoubleCheckParties("Obec", "00231371", true, contract));
        Assert.False(await parties.DoubleCheckParties("Obec", "00231371", false, contract));
    }

    [Fact]
    public void Comparison_StatusFromTwoReadings()
    {
        // Builds a reading from IČO numbers alone: the buyer first, then the suppliers.
        static Parsed Reading(string buyer, params string[] suppliers) => new Parsed()
        {
            objednatel = new Parsed.Subjekt() { ICO = buyer },
            poskytovatele = suppliers.Select(s => new Parsed.Subjekt() { ICO = s }).ToList()
        };

        // The same suppliers in a different order still count as Same and log nothing.
        var same = new ContractParties.Comparison(Reading("00231371", "27082440", "25596641"), Reading("00231371", "25596641", "27082440"));
        Assert.True(same.Same);
        Assert.Empty(same.DebugLog!);
        // Only the buyer differs, which gives one log line.
        var platce = new ContractParties.Comparison(Reading("00231371", "27082440"), Reading("25596641", "27082440"));
        Assert.Equal(ContractParties.Comparison.StatusEnum.DifferentPlatce, platce.Status);
        Assert.StartsWith("Different platce", platce.DebugLog!.Single());
        // Buyer and supplier swapped between the readings.
        Assert.Equal(ContractParties.Comparison.StatusEnum.SwitchedContractParties,
            new ContractParties.Comparison(Reading("00231371", "27082440"), Reading("27082440", "00231371")).Status);
        // A changed supplier, an extra supplier, or one differing supplier out of two all give
        // DifferentPrijemce.
        Assert.Equal(ContractParties.Comparison.StatusEnum.DifferentPrijemce,
            new ContractParties.Comparison(Reading("00231371", "27082440"), Reading("00231371", "25596641")).Status);
        Assert.Equal(ContractParties.Comparison.StatusEnum.DifferentPrijemce,
            new ContractParties.Comparison(Reading("00231371", "27082440"), Reading("00231371", "27082440", "25596641")).Status);
        Assert.Equal(ContractParties.Comparison.StatusEnum.DifferentPrijemce,
            new ContractParties.Comparison(Reading("00063100", "25349171", "45781222"), Reading("00063100", "12345679", "45781222")).Status);
        // A missing second reading counts as AllDifferent.
        Assert.Equal(ContractParties.Comparison.StatusEnum.AllDifferent, new ContractParties.Comparison(Reading("00231371"), null).Status);
    }

    [Fact]
    public async Task GetISO639Language_AcceptsOnlyACode()
    {
        await using var server = await Server();
        var detect = new DetectLanguage(Client(server));

        // "CS\n" is accepted as "cs", while the sentence from the fallback rule yields an empty
        // string.
        Assert.Equal("cs", await detect.GetISO639Language("Smlouva o dílo mezi objednatelem a zhotovitelem"));
        Assert.Equal("", await detect.GetISO639Language("Něco jiného"));
    }

    [Fact]
    public void DeserializeJsonWithSimpleFix_RepairsModelAnswers()
    {
        // The prose, the ``` fence and the trailing commas around the JSON are dropped before
        // parsing.
        Assert.Equal("00231371", LLMUtil.DeserializeJsonWithSimpleFix<Parsed>("Here:\n```json\n{\"zadavatel\":{\"IČO\":\"00231371\",},}\n```")!.objednatel.ICO);
        // The answer is cut off inside a string: the escaped quote stays in the name, and the
        // string, object and array are closed.
        Assert.Equal("Nov\"ák", LLMUtil.DeserializeJsonWithSimpleFix<Parsed>("{\"dodavatel\":[{\"název\":\"Nov\\\"ák")!.poskytovatele.Single().Nazev);
        // Text with no brace or bracket gives null rather than an exception.
        Assert.Null(LLMUtil.DeserializeJsonWithSimpleFix<Parsed>("I cannot find any parties."));
    }

    [Fact]
    public void IcoRules()
    {
        Assert.True(DataValidators.CheckCZICO("27082440"));
        // Differs from the valid number above only in its last digit, and fails.
        Assert.False(DataValidators.CheckCZICO("27082441"));
        Assert.False(DataValidators.CheckCZICO("IČO"));
        // The invalid ICO "1" is passed over in favour of a valid IC.
        Assert.Equal("25596641", new Parsed.Subjekt() { ICO = "1", IC = "25596641" }.GetOnlyIco());
        // With ICO empty, the number comes from DIČ with the CZ prefix dropped.
        Assert.Equal("25596641", new Parsed.Subjekt() { ICO = "", DIC = "CZ25596641" }.GetOnlyIco());
        Assert.True(new Parsed().IsEmpty());
        // A reading that holds only a foreign DIČ is not empty.
        Assert.False(new Parsed() { objednatel = new Parsed.Subjekt() { DIC = "SK2020" } }.IsEmpty());
    }
}
