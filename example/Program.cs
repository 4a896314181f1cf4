/*
 * Example of the two libraries together: splits a contract's plain text and prints its table of
 * contents, then asks a model server for the contract's language, its parties and a bullet summary.
 *   dotnet run --project example -- CONTRACT_FILE [SERVER_URL]
 */
using TorlaTia.AI.LLM;
using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Clients.Options;
using TorlaTia.AI.LLM.Models;
using TorlaTia.MLUtil.Splitter;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: dotnet run --project example -- CONTRACT_FILE [SERVER_URL]");
    return 1;
}
string text = File.ReadAllText(args[0]);
string server = args.Length > 1 ? args[1] : "http://127.0.0.1:11434/";

var split = SplitSmlouva.Create("example", "1", text);
Console.WriteLine("Table of contents:");
foreach (var item in split.TableOfContents())
    Console.WriteLine(new string(' ', 2 * (item.Level - 1)) + item.Text);

var client = new OllamaServerClient(server);
Console.WriteLine($"\nLanguage: {await new DetectLanguage(client).GetISO639Language(text, Model.Llama31)}");

var parties = await new ContractParties(client).FindContractPartiesAsync(text, model: Model.Llama31);
Console.WriteLine($"Buyer: {parties?.objednatel.Nazev} (IČO {parties?.objednatel.GetOnlyIco()})");
foreach (var supplier in parties?.poskytovatele ?? new())
    Console.WriteLine($"Supplier: {supplier.Nazev} (IČO {supplier.GetOnlyIco()})");

var summarization = new Summarization(new OllamaServerClient<SummaryOptions>(server));
Console.WriteLine($"\nSummary:\n{await summarization.SummarizeAsync(text, 5, Model.Llama31, LLMQuery.Languages.Czech, null)}");
return 0;
