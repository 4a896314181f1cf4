/*
 * Asks a language model which language a text is in and returns its ISO 639 code in lower case, or
 * an empty string when the answer is not such a code. Only the first window of the split text is
 * sent, so that window alone decides the result.
 */
using Devmasters.DT;
using TorlaTia.AI.LLM.Clients;
using TorlaTia.AI.LLM.Models;
using TorlaTia.Entities.AI;
using Newtonsoft.Json;
using Serilog;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaTia.AI.LLM
{
    public class DetectLanguage
    {
        private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext<DetectLanguage>();

        public DetectLanguage(BaseClient<CoreOptions> client)
        {
            baseClient = client;
        }
        public BaseClient<CoreOptions> ApiClient { get => this.baseClient; }
        protected BaseClient<CoreOptions> baseClient { get; set; }
        /// <summary>
        /// Defaults to the Llama31 model and a temperature of 0.3. Like the party search, it
        /// overwrites NumCtx on the options object it is given.
        /// </summary>
        public async Task<string> GetISO639Language(string text, Models.Model? model = null, CoreOptions? options = null, float? temperature = null, int maxTokenLength = 100, CancellationToken cancellationToken = default)
        {
            model = model ?? TorlaTia.AI.LLM.Models.Model.Llama31;
            options = options ?? new CoreOptions();
            options.NumCtx = model.ContextLenght;

            // Windows here are sized by maxTokenLength (100 by default), not by the model's
            // context, and only the first one is used.
            var contentWindows = Util.SplitIntoContextWindows(text, maxTokenLength, 0.1).ToArray();
            _logger.Debug($"{{method}}: Split content (length {maxTokenLength}) into {contentWindows.Count()} parts",
                    "GetISO639Language");

            var query = TorlaTia.AI.LLM.LLMQuery.Templates.GetISO639Language(contentWindows.FirstOrDefault(), true);
            query.ModelQuerySpecific = model;
            query.Temperature = temperature ?? 0.3f;
            _logger.Debug("{method}: starting query length {query_length} chars",
                                "GetISO639Language", query.Query.Length);
            _logger.Verbose("{method}: starting query {query}", "GetISO639Language", query.Query);

            var sw = new Devmasters.DT.StopWatchEx();
            sw.Start();

            string response = await baseClient.QueryStreamedAsync(query, options, cancellationToken: cancellationToken);

            // The reply is normalized before validation, so " CS\n" becomes "cs".
            response = response.Trim().ToLowerInvariant();
            _logger.Debug("{method}: done in {elapsedInSec} sec, query length {query_length} chars",
                "GetISO639Language", sw.Elapsed.TotalSeconds, query.Query.Length);

            // Any other reply, such as a sentence or a full language name, is logged as a warning
            // and produces an empty string.
            if (TorlaTia.Util.DataValidators.IsIso639LanguageCode(response))
            {
                _logger.Debug("{method}: detected language {language}",
                    "GetISO639Language", response);

                return response.Trim().ToLowerInvariant();
            }
            else
            {
                _logger.Warning("{method}: detected language is not ISO639 code: {language}",
                    "GetISO639Language", response);
                return string.Empty;
            }
        }


    }
}
