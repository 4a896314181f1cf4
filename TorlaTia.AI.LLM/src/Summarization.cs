/*
 * Produces bullet-point summaries of long text with a language model, either as plain text or as a
 * list of parsed JSON items. Input is first cut into overlapping word windows sized by the model's
 * context length. The requested bullet count is divided among the windows, and each window goes
 * through _summarizePartAsync to the shared client. Plain results are joined with newlines. JSON
 * results are parsed per window, with one model-assisted repair attempt when parsing fails. The
 * JSON path can loop, summarizing its own output again while it still yields too many items.
 */
using Force.DeepCloner;

using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Clients.Options;
using TorlaTia.AI.LLM.Models;
using Newtonsoft.Json;
using TorlaTia.Entities.AI;

using System.Threading;
using System.Threading.Tasks;

using SumarizaceJSON = TorlaTia.Entities.AI.SumarizaceJSON;
using static TorlaTia.AI.LLM.Util;

namespace TorlaTia.AI.LLM
{
    public class Summarization
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<Summarization>();

        /// <summary>
        /// All queries from this instance, including the JSON repair queries, go through this one
        /// client.
        /// </summary>
        protected BaseClient<SummaryOptions> baseClient { get; set; }

        public Summarization(BaseClient<SummaryOptions> client)
        {
            this.baseClient = client;
        }

        public BaseClient<SummaryOptions> ApiClient => baseClient;

        public async Task<string> SummarizeAsync(
            string contentToAnalyze,
            int numOfBullets,
            Model model,
            LLMQuery.Languages lang,
            Func<string, Task> streamReceiver,
            CancellationToken cancellationToken = default)
        {
            // streamed is false, but streamReceiver is still forwarded unchanged to the client.
            SummaryOptions options = new SummaryOptions()
            {
                summarize_numOfBullets = numOfBullets,
                streamed = false
            };
            return await _summarizeAsync(contentToAnalyze, options, model, lang, streamReceiver, cancellationToken);
        }

        public async Task<string> SummarizeStreamedAsync(
            string contentToAnalyze,
            int numOfBullets,
            Model model,
            LLMQuery.Languages lang,
            Func<string, Task> streamReceiver,
            CancellationToken cancellationToken = default)
        {
            SummaryOptions options = new SummaryOptions()
            {
                summarize_numOfBullets = numOfBullets,
                streamed = true
            };
            return await _summarizeAsync(contentToAnalyze, options, model, lang, streamReceiver, cancellationToken);
        }

        public async Task<SumarizaceJSON> SummarizeToJsonAsync(
            string contentToAnalyze,
            int numOfBullets,
            Model? model = null,
            LLMQuery.Languages lang = LLMQuery.Languages.Czech,
            bool allowSummaryOfSummary = false,
            CancellationToken cancellationToken = default)
        {
            return await SummarizeToJsonAsync(contentToAnalyze, model, lang, new SummaryOptions()
            {
                summarize_numOfBullets = numOfBullets,
                streamed = false,
                allowSummaryOfSummary = allowSummaryOfSummary
            }, cancellationToken);
        }

        public async Task<SumarizaceJSON> SummarizeToJsonAsync(
            string contentToAnalyze,
            Model model,
            LLMQuery.Languages lang,
            SummaryOptions options,
            CancellationToken cancellationToken = default)
        {
            // Each pass replaces contentToAnalyze, so a later pass summarizes the previous pass's
            // items rather than the source text.
            SumarizaceJSON preSumm;
            while (true)
            {
                List<SumarizaceJSON.Item>? res = await _summarizeJsonAsync(contentToAnalyze, model, lang, options, cancellationToken: cancellationToken);
                preSumm = new(res);
                // With summarize_numOfBullets 10, the threshold is 13. A result of 14 or more
                // items triggers another pass, and 13 or fewer ends the loop. Without
                // allowSummaryOfSummary the loop always runs once.
                if (options.allowSummaryOfSummary && preSumm.sumarizace.Length > options.summarize_numOfBullets * 1.3m)
                {
                    // Flattens the items into newline-separated text, which becomes the input of
                    // the next pass.
                    contentToAnalyze = preSumm.ToPlainText(separator: "\n", addEndOfBullet: true);

                    continue;
                }
                break;
            }
            return preSumm;
        }

        private async Task<List<SumarizaceJSON.Item>> _summarizeJsonAsync(
            string contentToAnalyze,
            Model model,
            LLMQuery.Languages lang,
            SummaryOptions options,
            Func<string, Task> streamReceiver = null,
            CancellationToken cancellationToken = default)
        {
            // A null model falls back to Model.Default, which is a fresh instance on each access.
            model = model ?? Model.Default;

            // Windows are counted in whitespace-separated words, not model tokens, and
            // neighbouring windows share 10 percent of their size.
            IEnumerable<string> contentWindows = Util.SplitIntoContextWindows(contentToAnalyze, model.ContextLenght, 0.1);
            _logger.Debug($"{{method}}: Split content (length {contentToAnalyze.Length}) into {contentWindows.Count()} parts", "summarizeJson");

            // Integer division spreads the bullets across windows. For example, 10 bullets over 3
            // windows gives 3 each, and 10 bullets over 20 windows gives 0, which Math.Max raises
            // to 1.
            var summarize_numOfBulletsForPart = Math.Max(options.summarize_numOfBullets / contentWindows.Count(), 1);

            // The per-window count goes into a deep clone, so the caller's options keep their
            // original bullet count, which the loop in SummarizeToJsonAsync compares against.
            SummaryOptions optionsForPart = options.DeepClone();
            optionsForPart.summarize_numOfBullets = summarize_numOfBulletsForPart;
            List<SumarizaceJSON.Item> res = new();

            int count = 0;
            foreach (var contentWindow in contentWindows)
            {
                // The second argument selects the JSON prompt template. Only the first window gets
                // an empty prefix.
                string winRes = await _summarizePartAsync(contentWindow, true,
                    model,
                    lang,
                    optionsForPart,
                    streamReceiver, count == 0 ? "" : "\n",
                    cancellationToken: cancellationToken);
                // A null result means the window's answer could not be parsed as the JSON format.
                var parsed = SumarizaceJSON.ParseJsonResult(winRes);

                //AI retry for fixing json
                if (parsed == null)
                {
                    _logger.Information("{method}: parsing failed, asking LLM for fixing JSON", "summarizeJson");

                    // The repair query always uses Llama31 at temperature 0.30, whatever model was
                    // chosen for the summary itself.
                    LLMQuery fixQ = LLMQuery.Templates.FixJson<SumarizaceJSON.FormatedResult>(SumarizaceJSON.FormatedResult.Sample(), winRes, LLM.Models.Model.Llama31, 0.30f);


                    var newJsonRes = await baseClient.QueryStreamedAsync(fixQ, streamReceiver: streamReceiver, cancellationToken: cancellationToken);
                    //fix errors in response from model
                    newJsonRes = System.Text.RegularExpressions.Regex.Replace(newJsonRes, "^\\s*((X)*)\\s*\\{", "{");
                    parsed = SumarizaceJSON.ParseJsonResult(newJsonRes);
                    if (parsed == null)
                        _logger.Warning("{method}: parsing failed for second time for {query} with {result}", "summarizeJson", contentWindow, winRes);
                }

                // A window that still fails after the repair contributes no items; the only trace
                // is the warning log.
                if (parsed != null)
                    res.AddRange(parsed);
                count++;
            }

            return res;
        }

        /// <summary>
        /// Unlike the JSON path, this overwrites summarize_numOfBullets on the caller's options
        /// object with the per-window count. Reusing the same options for another call divides an
        /// already divided number.
        /// </summary>
        public async Task<string> _summarizeAsync(
            string contentToAnalyze, 
            SummaryOptions options, Model model, LLMQuery.Languages lang,
            Func<string, Task> streamReceiver = null, CancellationToken cancellationToken = default)
        {
            IEnumerable<string> contentWindows = Util.SplitIntoContextWindows(contentToAnalyze, model.ContextLenght, 0.1);
            _logger.Debug($"{{method}}: Split content (length {contentToAnalyze.Length}) into {contentWindows.Count()} parts", "summarize");

            // For example, 12 bullets over 4 windows becomes 3 per window. The result is never
            // below 1.
            options.summarize_numOfBullets = Math.Max(options.summarize_numOfBullets / contentWindows.Count(), 1);

            string res = "";
            int count = 0;
            foreach (var contentWindow in contentWindows)
            {
                string winRes = await _summarizePartAsync(
                    contentWindow, false,
                    model,
                    lang,
                    options,
                    streamReceiver, count == 0 ? "" : "\n", cancellationToken: cancellationToken);
                // Every piece is added after a newline, and the final Trim removes the leading
                // one.
                res += $"\n{winRes}";
                count++;
            }
            return res.Trim();
        }

        /// <summary>
        /// Builds one prompt, JSON or plain depending on toJson, and sends it through the client
        /// with the given options and receiver. The raw response is returned unparsed. A null
        /// temperature is passed on to the template as is.
        /// </summary>
        public async Task<string> _summarizePartAsync(string contentToAnalyze,
            bool toJson,
            Model model, LLMQuery.Languages lang,
            SummaryOptions options,
            Func<string, Task> streamReceiver,
            string prefix = "", float? temperature = null, CancellationToken cancellationToken = default)
        {
            LLMQuery query = toJson ?
                LLMQuery.Templates.SummaryToJson(contentToAnalyze, options.summarize_numOfBullets, model, lang, temperature) :
                LLMQuery.Templates.Summary(contentToAnalyze, options.summarize_numOfBullets, model, lang, temperature);

            _logger.Debug($"{{method}}: starting query length {{query_length}} chars", "SummarizePart", query.Query.Length);
            _logger.Verbose($"{{method}}: starting query {{query}}", "SummarizePart", query.Query);
            if (streamReceiver != null && !string.IsNullOrEmpty(prefix))
                await streamReceiver(prefix);
            Devmasters.DT.StopWatchEx sw = new();
            sw.Start();
            var response = await baseClient.QueryStreamedAsync(query, options, streamReceiver, cancellationToken: cancellationToken);
            sw.Stop();

            _logger.Debug($"{{method}}: done in {{elapsedInSec}} sec, query length {{query_length}} chars",
                "SummarizePart",
                sw.Elapsed.TotalSeconds,
                query.Query.Length);

            return response;
        }


        /// <summary>
        /// Shape of a JSON object whose sumarizace array holds items with titulek and shrnuti
        /// strings; Newtonsoft maps them by property name.
        /// </summary>
        public class SummaryJsonFormat
        {
            public Sumarizace[] sumarizace { get; set; }
        }

        public class Sumarizace
        {
            public string titulek { get; set; }
            public string shrnuti { get; set; }
        }
    }
}
