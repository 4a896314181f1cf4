/*
 * Wraps an Ollama-style HTTP API for prompting and model management. The constructors turn the
 * server address into an endpoint under "/api" and prepare one HttpClient. That client is given a
 * bearer token when one is supplied, and the OllamaApiClient is built on it. Both query entry
 * points run one streaming generate loop. The loop gathers the answer, optionally forwards each
 * chunk, and stops early when completed lines repeat too often or the time limit passes.
 * CheckAndCreateModelAsync pulls a missing base model through PullModelAsync, then keeps, deletes
 * or recreates the target model depending on its num_ctx and the recreate option.
 */
using Devmasters;

using TorlaTia.Entities.AI;

using OllamaSharp;
using OllamaSharp.Models;
using OllamaSharp.Models.Chat;

using Serilog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TorlaTia.AI.LLM.Clients
{
    public class OllamaServerClient<T> : BaseClient<T>
        where T : CoreOptions, new()
    {
        /// <summary>
        /// Static members of a generic class exist once per closed type, so each T gets its own
        /// logger instance.
        /// </summary>
        static Serilog.ILogger logger = Serilog.Log.ForContext<OllamaServerClient<T>>();
        public OllamaServerClient(Uri server, string? apiToken = null, TimeSpan? timeout = null, HttpClient customClient = null) : this(server.AbsoluteUri, apiToken, timeout, customClient)
        {
        }
        /// <summary>
        /// Set by InitOllamaClient during construction; every query and model operation in this
        /// class goes through it.
        /// </summary>
        protected OllamaApiClient? ollamaClient { get; set; }
        public OllamaApiClient OllamaClient => ollamaClient;



        public OllamaServerClient(string server, string? apiToken = null, TimeSpan? timeout = null, HttpClient customClient = null)
        {
            if (server == null)
                throw new ArgumentNullException(nameof(server));

            if (server.EndsWith("/api"))
                this.ApiEndpoint = new Uri(server);
            else if (server.EndsWith("/"))
                this.ApiEndpoint = new Uri($"{server}api");
            else
                this.ApiEndpoint = new Uri($"{server}/api");


            // Without a custom client, the instance gets a client of its own, with a default
            // timeout of 10 minutes.
            this.HttpCl = customClient ?? new HttpClient() { Timeout = timeout ?? TimeSpan.FromMinutes(10) };

            // A client that already has a BaseAddress keeps it, so ApiEndpoint is applied only to
            // clients without one.
            if (HttpCl.BaseAddress == null)
                HttpCl.BaseAddress = this.ApiEndpoint;

            if (!string.IsNullOrEmpty(apiToken))
            {
                // Placed in the client's default headers, so every request sent through HttpCl
                // carries this token.
                HttpCl.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
            }

            InitOllamaClient();
        }

        /// <summary>
        /// It is virtual and called from the base constructor, so an override runs before the
        /// derived constructor body has executed.
        /// </summary>
        protected virtual void InitOllamaClient()
        {
            logger.Debug("Initializing Ollama client");
            // Built on HttpCl, so the base address and authorization header set above apply to all
            // API calls.
            this.ollamaClient = new OllamaApiClient(HttpCl, "");
        }


        protected virtual GenerateRequest ToOlamaReq(ChatRequest c)
        {
            RequestOptions? r = new RequestOptions();
            // Option values come from c.Options by copying properties onto a fresh RequestOptions;
            // the prompt and system text are produced by the request's own formatting methods.
            Util.CopyObjectProperties(c.Options, r);

            return new GenerateRequest()
            {
                Model = c.Model,
                Format= null,
                KeepAlive = c.KeepAlive != null ? c.KeepAlive.ToString() : null,
                Options = r,
                Stream = c.Stream,
                Prompt = c.ToUserPrompt(),
                System = c.ToSystemMessage(),
            };
        }

        /// <summary>
        /// Produces a chat request with exactly two messages, system first and then user.
        /// </summary>
        protected virtual OllamaSharp.Models.Chat.ChatRequest ToOlamaChatReq(LLMQuery query, T options)
        {
            RequestOptions? r = new RequestOptions();
            Util.CopyObjectProperties(options, r);
            // Assigned after the property copy, so the query's temperature always wins over any
            // temperature in options.
            r.Temperature = query.Temperature;


            return new OllamaSharp.Models.Chat.ChatRequest()
            {
                Model = query.ModelQuerySpecific.Name,
                Format = query.ResponseFormat,
                KeepAlive = null,
                Options = r,
                Messages = new List<OllamaSharp.Models.Chat.Message>()
                    {
                        new OllamaSharp.Models.Chat.Message()
                        {
                             Role = ChatRole.System,
                             Content = query.System
                        },
                        new OllamaSharp.Models.Chat.Message()
                        {
                             Role = ChatRole.User,
                             Content = query.Query
                        }

                    }
            };
        }

        /// <summary>
        /// Same mapping as the chat version, but the system text and query are sent as separate
        /// System and Prompt fields of a single generate request.
        /// </summary>
        protected virtual GenerateRequest ToOlamaReq(LLMQuery query, T options)
        {
            RequestOptions? r = new RequestOptions();
            Util.CopyObjectProperties(options, r);
            r.Temperature = query.Temperature;

            return new GenerateRequest()
            {
                Model = query.ModelQuerySpecific.Name,
                Format = query.ResponseFormat,
                KeepAlive = null,
                Options = r,
                Prompt = query.Query,
                System = query.System,
            };
        }

        public override async Task<string?> QueryAsync(LLMQuery query, T options, float? temperatureOverride = null,
            string? systemMessageOverride = null, CancellationToken cancellationToken = default)
        {
            // Passes a null receiver, so the same streaming loop runs but nothing is forwarded and
            // only the final text is returned.
            return await _makeQueryStreamedAsync(query, options, null, temperatureOverride, systemMessageOverride, cancellationToken);
        }

        public override async Task<string> QueryStreamedAsync(LLMQuery query, T options, Func<string, Task> streamReceiver,
            float? temperatureOverride = null, string? systemMessageOverride = null, 
            CancellationToken cancellationToken = default)
        {
            return await _makeQueryStreamedAsync(query, options, streamReceiver, temperatureOverride, 
                systemMessageOverride, cancellationToken);
        }

        /// <summary>
        /// Changes the caller's objects. options gets the streamed flag and a NumCtx taken from the
        /// model's ContextLenght when it is null, and the temperature and system overrides stay on
        /// query after the call returns.
        /// </summary>
        async Task<string> _makeQueryStreamedAsync(LLMQuery query, T options, Func<string, Task> streamReceiver, 
            float? temperatureOverride = null, string? systemMessageOverride = null, 
            CancellationToken cancellationToken = default)
        {
            options = options ?? new T();
            options.streamed = streamReceiver != null;
            options.NumCtx = options.NumCtx == null ? query.ModelQuerySpecific.ContextLenght : options.NumCtx;
            if (temperatureOverride.HasValue)
                query.Temperature = temperatureOverride.Value;
            if (systemMessageOverride != null)
                query.System = systemMessageOverride;

            StringBuilder sbAll = new StringBuilder();
            StringBuilder sbLines = new StringBuilder();
            List<string> outputLinesHist = new List<string>();
            int repeatedLinesCount = 0;

            GenerateRequest generateRequest = this.ToOlamaReq(query, options);
            // Streaming is always on at the HTTP level, even for QueryAsync, so the repetition and
            // time checks can act on each chunk as it arrives.
            generateRequest.Stream = true;

            logger.Debug("Calling Completions.GenerateCompletion");
            logger.Verbose("Calling Completions.GenerateCompletion with {@request}", generateRequest);
            IAsyncEnumerable<GenerateResponseStream> res = ollamaClient.GenerateAsync(generateRequest, cancellationToken);


            // Timing starts at the first received chunk, so waiting for the server to start
            // answering does not count toward MaxQueryElapsedTime.
            var startProcessTime = DateTime.MinValue;
            await foreach (var GenStream in res)
            {
                if (startProcessTime == DateTime.MinValue)
                    startProcessTime = DateTime.Now;

                if (streamReceiver != null)
                    // Process each partial response as it comes in
                    await streamReceiver.Invoke(GenStream.Response);
                sbAll.Append(GenStream.Response);
                // sbAll holds the whole answer, while sbLines buffers only the current line for
                // the repetition check.
                sbLines.Append(GenStream.Response);
                // A line ends when a chunk contains a newline, and the whole buffer, including
                // text after the newline, becomes that line. For example, chunks "ab" and "c\nd"
                // give the line "abc d".
                if ((GenStream.Response?.Contains("\n") ?? false) || (GenStream.Response?.Contains("\r") ?? false))
                {
                    var tLog = sbLines
                        .Replace("\r", " ")
                        .Replace("\n", " ")
                        .Replace("\t", " ")
                        .ToString();
                    if (!String.IsNullOrWhiteSpace(tLog))
                    {
                        logger.Verbose("Received response chunk {response}", tLog);
                        var resMatches = Regex.Matches(tLog, @"\b\w+\b");
                        // A line counts as repeated only if it contains at least one word and
                        // exactly equals an earlier line. Lines of punctuation alone are stored
                        // but never counted. The count is cumulative over the whole answer, not
                        // consecutive.
                        if (resMatches.Count > 0 && outputLinesHist.Any(m => m == tLog))
                        {
                            repeatedLinesCount++;
                            logger.Information("This is {count}th repeated line: {line}", repeatedLinesCount, tLog);
                        }
                        else
                            outputLinesHist.Add(tLog);
                    }
                    // Cleared even for whitespace-only lines, so blank lines never merge into the
                    // next line.
                    sbLines.Clear();

                    // Checked only when a line completes. With the default of 10, the tenth
                    // repeated line ends the loop.
                    if (repeatedLinesCount >= this.RepeatedAnswersThreashold)
                    {
                        logger.Warning("Repeated line count {count} trigger reached: {line}. Stopping asking of LLM", repeatedLinesCount, tLog);
                        // Leaving the loop early is not an error: the text gathered so far,
                        // including the repeats, is returned as the result.
                        break;
                    }
                }



                // Checked after every chunk. With the default of 3 minutes, an answer still
                // streaming after that is cut off and its partial text returned.
                if (DateTime.Now - startProcessTime > this.MaxQueryElapsedTime)
                {
                    logger.Warning("LLM response took more than {elapsed:N0} sec. Canceling", (DateTime.Now - startProcessTime).TotalSeconds);
                    break;
                }
            }

            var fullResult = sbAll.ToString();
            logger.Debug("Received full response {response}", fullResult);

            // Reasoning is removed only when the model reasons, has a removal pattern, and the
            // query asks for removal.
            if (query.ModelQuerySpecific.Reasoning
                && !String.IsNullOrEmpty(query.ModelQuerySpecific.RemoveReasoningRegex)
                && query.RemoveReasoningFromResult
                )
            {
                fullResult = Util.RemoveReasoningFromResult(fullResult, query.ModelQuerySpecific.RemoveReasoningRegex);
            }

            return fullResult;

        }

        public override async Task<bool> CheckAndCreateModelAsync(string targetModelname, string fromModel, string systemMessage = null, long contextLength = 4096, decimal defaultTemperature = 0.8m,
            BaseClient.RecreateModelOption recreate = BaseClient.RecreateModelOption.IfWrong, Action<string> streamReceiver = null, CancellationToken cancellationToken = default)
        {
            // The model list is fetched once and used for all the existence checks below.
            var models = await ollamaClient.ListLocalModelsAsync();

            if (!models.Any(m => m.Name == fromModel))
            {
                await this.PullModelAsync(fromModel,
                     streamReceiver != null ? (s) => { streamReceiver(s.Text); } : null,
                     cancellationToken);
            }

            //check existence and keep the model if it has the requested context length
            if (models.Any(m => m.Name == targetModelname))
            {
                ShowModelResponse? modelinfo = await ollamaClient.ShowModelAsync(targetModelname, cancellationToken);

                bool ctxOk = false;
                // Splits each parameter line into a name and a value: "num_ctx 4096" gives num_ctx
                // and 4096.
                string regex = @"^(?<par>(\w*)) \s* (?<val>.*)";
                foreach (var line in (modelinfo?.Parameters ?? "").Split("\n"))
                {
                    string par = RegexUtil.GetRegexGroupValue(line, regex, "par");
                    string stringval = RegexUtil.GetRegexGroupValue(line, regex, "val");
                    decimal? val = stringval.ToDecimal();

                    if (par == "num_ctx" && Convert.ToInt64(val) == contextLength)
                        ctxOk = true;
                }
                // The model is kept only if num_ctx matches and the option is None or IfWrong.
                // Any other option, or a missing or different num_ctx, falls through to delete and
                // recreate.
                if (ctxOk && (recreate == BaseClient.RecreateModelOption.None || recreate == BaseClient.RecreateModelOption.IfWrong))
                    return true;
            }

            if (models.Any(m => m.Name == targetModelname))
            {
                // The existing model is removed first, so the create below starts from fromModel
                // rather than building on the old configuration.
                await ollamaClient.DeleteModelAsync(targetModelname, cancellationToken);
            }


            // A null systemMessage becomes an empty string. num_ctx and temperature are set as the
            // model's defaults.
            var model = new CreateModelRequest()
            {
                Model = targetModelname,
                From = fromModel,
                System = systemMessage ?? "",
                Parameters = new Dictionary<string, object> {
                                            { "num_ctx", contextLength},
                                            { "temperature",  defaultTemperature}
                                        }
            };
            List<CreateModelResponse> output = new List<CreateModelResponse>();
            var res = ollamaClient.CreateModelAsync(model, cancellationToken);
            // Statuses arrive as a stream. Only non-empty ones are kept and forwarded to
            // streamReceiver.
            await foreach (var response in res)
            {
                if (!String.IsNullOrEmpty(response?.Status))
                {
                    output.Add(response);
                    if (streamReceiver != null)
                        streamReceiver(response.Status);
                }
            }

            // Succeeds if any status seen during creation was "success", not only the last one.
            return output.Any(m => m.Status == "success");


        }

        public override async Task<bool> PullModelAsync(string modelname, Action<PullModelProgress> progressStream = null, CancellationToken cancellationToken = default)
        {
            var res = ollamaClient.PullModelAsync(modelname, cancellationToken);
            PullModelResponse lastStatus = null;
            await foreach (var response in res)
            {
                lastStatus = response;
                // Progress is reported only for responses with a positive Total. Percent is scaled
                // to 0–1, so 45 becomes 0.45.
                if (lastStatus?.Total > 0)  //zacatek mereni stahovani
                    if (progressStream != null)
                        progressStream.Invoke(new BaseClient<T>.PullModelProgress()
                        {
                            Model = modelname,
                            Text = lastStatus?.Status,
                            Percent = (decimal)(lastStatus.Percent / 100.0)
                        });
            }

            // Judged only on the final response: success means its Total equals 100 or its status
            // is "success".
            return ((lastStatus?.Total > 0) && (lastStatus?.Total == 100))
                      || lastStatus?.Status == "success";


        }


        /// <summary>
        /// Number of repeated non-empty lines, counted over the whole answer, after which the
        /// generate loop stops.
        /// </summary>
        public int RepeatedAnswersThreashold { get; set; } = 10;
        /// <summary>
        /// Measured from the first streamed chunk, not from when the request was sent.
        /// </summary>
        public TimeSpan MaxQueryElapsedTime { get; set; } = TimeSpan.FromMinutes(3);

    }
}
