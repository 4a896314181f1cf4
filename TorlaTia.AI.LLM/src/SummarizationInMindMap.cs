/*
 * Produces mind-map style summaries of long text with a language model. The text is cut into
 * overlapping word windows sized by the model's context length. Each window is sent as a
 * SummaryInMindMap prompt, built from the options' contentType, to the shared client, and the raw
 * answers are joined with newlines. There is no parsing or retry; the model output is returned as
 * text.
 */
using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Clients.Options;
using TorlaTia.AI.LLM.Models;
using Newtonsoft.Json;
using TorlaTia.Entities.AI;

using System.Threading;
using System.Threading.Tasks;

using SumarizaceJSON = TorlaTia.Entities.AI.SumarizaceJSON;

namespace TorlaTia.AI.LLM
{
    public class SummarizationInMindMap
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<SummarizationInMindMap>();

        /// <summary>
        /// Every window query of this instance goes through this one client.
        /// </summary>
        protected BaseClient<SummarizationInMindMapOptions> baseClient { get; set; }

        public SummarizationInMindMap(BaseClient<SummarizationInMindMapOptions> client)
        {
            this.baseClient = client;
        }

        public BaseClient<SummarizationInMindMapOptions> ApiClient => baseClient;

        /// <summary>
        /// Leaves options.streamed as the caller set it and passes no stream receiver.
        /// </summary>
        public async Task<string> SummarizeAsync(
            string contentToAnalyze,
            SummarizationInMindMapOptions options,
            Model model,
            LLMQuery.Languages lang,
            CancellationToken cancellationToken = default)
        {
            return await _summarizeAsync(contentToAnalyze, options, model, lang, cancellationToken: cancellationToken);
        }

        public async Task<string> SummarizeStreamedAsync(
            string contentToAnalyze,
            SummarizationInMindMapOptions options,
            Model model,
            LLMQuery.Languages lang,
            Func<string, Task> streamReceiver,
            CancellationToken cancellationToken = default)
        {
            // Sets streamed on the caller's own options object, so it stays true if that object is
            // reused for SummarizeAsync.
            options.streamed = true;
            return await _summarizeAsync(contentToAnalyze, options, model, lang, streamReceiver, cancellationToken);
        }

        public async Task<string> _summarizeAsync(
            string contentToAnalyze, 
            SummarizationInMindMapOptions options, 
            Model model, LLMQuery.Languages lang,
            Func<string, Task> streamReceiver = null, CancellationToken cancellationToken = default)
        {
            // Windows overlap by 10 percent of the model's context length, measured in
            // whitespace-separated words.
            IEnumerable<string> contentWindows = Util.SplitIntoContextWindows(contentToAnalyze, model.ContextLenght, 0.10);
            _logger.Debug($"{{method}}: Split content (length {contentToAnalyze.Length}) into {contentWindows.Count()} parts", "summarize");

            string res = "";
            int count = 0;
            // Windows are summarized one after another in order, each awaited before the next
            // starts. The same options go to every window, because this path has no bullet count
            // to divide.
            foreach (var contentWindow in contentWindows)
            {
                string winRes = await _summarizePartAsync(
                    contentWindow,
                    model,
                    lang,
                    options,
                    streamReceiver, count == 0 ? "" : "\n", cancellationToken: cancellationToken);
                // Each answer is added after a newline, and the final Trim removes the leading one
                // along with surrounding whitespace.
                res += $"\n{winRes}";
                count++;
            }
            return res.Trim();
        }

        public async Task<string> _summarizePartAsync(string contentToAnalyze,
            Model model, LLMQuery.Languages lang,
            SummarizationInMindMapOptions options,
            Func<string, Task> streamReceiver,
            string prefix = "", float? temperature = null, CancellationToken cancellationToken = default)
        {
            // Only contentType from the options shapes the prompt. The full options object is
            // passed to the client on the next query call.
            LLMQuery query = LLMQuery.Templates.SummaryInMindMap(contentToAnalyze, options.contentType, model, lang, temperature);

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
        /// Client options for mind-map queries; contentType selects the prompt variant and defaults
        /// to Contract.
        /// </summary>
        public class SummarizationInMindMapOptions: CoreOptions
        {
            public enum ContentTypeEnum { Contract, General }
            public ContentTypeEnum contentType { get; set; } = ContentTypeEnum.Contract;
        }

    }
}
