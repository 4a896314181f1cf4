/*
 * Sends prompts to a locally hosted model server through OllamaSharp and manages the models on it.
 * Both query methods feed one private loop. That loop forces streaming, hands each chunk to an
 * optional receiver and gathers the full text. It stops early when lines repeat too often or the
 * reply runs past MaxQueryElapsedTime. Model setup lists local models, pulls the base model when
 * it is absent, keeps an existing tuned model whose num_ctx already matches, and otherwise deletes
 * and recreates it. Constructors must set ApiEndpoint and HttpCl before InitOllamaClient, because
 * the OllamaSharp client is built on that HTTP client.
 */
using Devmasters;
using TorlaTia.AI.LLM.Models;
using TorlaTia.Connectors;
using OllamaSharp;
using OllamaSharp.Models;
using OllamaSharp.Models.Chat;
using OpenAI;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static TorlaTia.AI.LLM.Clients.OpenAI_Compatible;

#nullable enable

namespace TorlaTia.AI.LLM.Clients
{
    /// <summary>
    /// Shared base for the direct server client and the web front end client; subclasses change the
    /// endpoint, replace HttpCl and call InitOllamaClient again.
    /// </summary>
    public abstract class OllamaBaseClient : BaseClient
    {
        static Serilog.ILogger logger = Serilog.Log.ForContext<OllamaBaseClient>();


        /// <summary>
        /// Null until InitOllamaClient runs; every query and model method uses it without a null
        /// check.
        /// </summary>
        protected OllamaApiClient? ollamaClient { get; set; } = null;

        /// <summary>
        /// Maximum number of rapeated answers in a row which is classified as an error eg. "Jsem jsem jsem jsem ..."
        /// </summary>
        public int RepeatedAnswersThreashold { get; set; } = 10;

        /// <summary>
        /// Maximum duration of LLM query before it is canceled. 
        /// </summary>
        public TimeSpan MaxQueryElapsedTime { get; set; } = TimeSpan.FromMinutes(3);

        public OllamaBaseClient(Uri server, string apiToken, TimeSpan? timeout = null)
            : this(server.AbsoluteUri, apiToken, timeout)
        {
        }
        public OllamaBaseClient(string server, string apiToken, TimeSpan? timeout = null)
        {
            timeout = timeout ?? TimeSpan.FromMinutes(10);
            if (server == null)
                throw new ArgumentNullException(nameof(server));

            // The server text must be an absolute URI, since new Uri throws on relative text; the
            // same URI becomes the base address for every request.
            ApiEndpoint = new Uri(server);
            HttpCl = new System.Net.Http.HttpClient() { Timeout = timeout.Value };
            HttpCl.BaseAddress = ApiEndpoint;
            // Every request carries the token as a Bearer header; the direct server client passes
            // an empty token.
            HttpCl.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", apiToken);
            InitOllamaClient();

        }


        protected virtual void InitOllamaClient()
        {
            logger.Debug("Initializing Ollama client");
            // Built on the current HttpCl, so it must run after HttpCl and its base address are
            // set.
            ollamaClient = new OllamaApiClient(HttpCl, "");
        }

        /// <summary>
        /// Maps a ChatRequest into a single generate request by flattening it into one user prompt
        /// and one system text; KeepAlive is sent as its string form.
        /// </summary>
        protected virtual GenerateRequest ToOlamaReq(ChatRequest c)
        {
            var requestOptions = new OllamaSharp.Models.RequestOptions();
            // Values from the caller's options are copied onto OllamaSharp's RequestOptions by
            // matching property names.
            Util.CopyObjectProperties(c.Options, requestOptions);

            GenerateRequest request = new GenerateRequest
            {
                Model = c.Model,
                Format = null,// c.ResponseFormat, only for openai
                KeepAlive = (c.KeepAlive.HasValue ? c.KeepAlive.Value.ToString() : null),
                Options = requestOptions,
                Stream = c.Stream,
                Prompt = c.ToUserPrompt(),
                System = c.ToSystemMessage()

            };

            return request;

        }

        /// <summary>
        /// Builds a chat request with exactly one system message and one user message; the query's
        /// temperature replaces whatever the copied options held.
        /// </summary>
        protected virtual OllamaSharp.Models.Chat.ChatRequest ToOlamaChatReq(LLMQuery query, Options options)
        {
            var requestOptions = new OllamaSharp.Models.RequestOptions();
            Util.CopyObjectProperties(options, requestOptions);
            requestOptions.Temperature = query.Temperature;

            OllamaSharp.Models.Chat.ChatRequest request = new OllamaSharp.Models.Chat.ChatRequest
            {
                Model = query.ModelQuerySpecific.Name,
                Format = query.ResponseFormat,
                KeepAlive = null,
                Options = requestOptions,
                Messages = new List<Message>()
                {
                    new Message(ChatRole.System, query.System),
                    new Message(ChatRole.User, query.Query)
                }

            };

            return request;

        }

        /// <summary>
        /// Builds the generate request that the streaming loop uses; prompt and system text go in
        /// as separate fields, and the query's temperature overrides the copied options.
        /// </summary>
        protected virtual GenerateRequest ToOlamaReq(LLMQuery query, Options options)
        {
            var requestOptions = new OllamaSharp.Models.RequestOptions();
            Util.CopyObjectProperties(options, requestOptions);
            requestOptions.Temperature = query.Temperature;

            GenerateRequest request = new GenerateRequest
            {
                Model = query.ModelQuerySpecific.Name,
                Format = query.ResponseFormat,
                KeepAlive = null,
                Options = requestOptions,
                Prompt = query.Query,
                System = query.System

            };

            return request;

        }






        /// <summary>
        /// Runs the same loop as QueryStreamedAsync but with no receiver, so the answer arrives
        /// only as the returned string.
        /// </summary>
        async public override Task<string> QueryAsync(LLMQuery query, Options options,
            float? temperatureOverride = null, string? systemMessageOverride = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return await _makeQueryStreamedAsync(query, options,
                null,
                temperatureOverride,
                systemMessageOverride,
                cancellationToken);
        }

        /// <summary>
        /// Asynchronní odesílání promptu do LLM s možností zachytávat tokens v realném čase.
        /// </summary>
        async public override Task<string> QueryStreamedAsync(LLMQuery query, Options? options,
            Action<string> streamReceiver,
            float? temperatureOverride = null, string? systemMessageOverride = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            return await _makeQueryStreamedAsync(query, options,
                streamReceiver,
                temperatureOverride,
                systemMessageOverride,
                cancellationToken);
        }



        /// <summary>
        /// Creates model via Ollama API
        /// </summary>
        public override async Task<bool> CheckAndCreateModelAsync(string targetModelname, string fromModel, string? systemMessage = null,
            long contextLength = 4096,
            decimal defaultTemperature = 0.8m,
            RecreateModelOption recreate = RecreateModelOption.IfWrong,
            Action<string>? streamReceiver = null,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // The list is read once, so later checks see the state from before any pull below;
            // this matters only for fromModel.
            IEnumerable<Model> models = await ollamaClient.ListLocalModelsAsync();
            if (!models.Any(m => m.Name == fromModel))
            {
                await PullModelAsync(fromModel,
                    streamReceiver == null ? null : s => streamReceiver(s.Text),
                    cancellationToken);
            }


            // An existing target is kept only when its parameters list a num_ctx equal to
            // contextLength; for example, a "num_ctx 4096" line with contextLength 4096 sets
            // ctxOk.
            if (models.Any(m => m.Name == targetModelname))
            {
                var modelinfo = await ollamaClient.ShowModelAsync(targetModelname, cancellationToken);

                bool ctxOk = false;
                var pruRx = "^(?<par>(\\w*)) \\s* (?<val>.*)";
                foreach (string line in (modelinfo?.Parameters ?? "").Split("\n"))
                {
                    string par = RegexUtil.GetRegexGroupValue(line, pruRx, "par");
                    string sm = RegexUtil.GetRegexGroupValue(line, pruRx, "val");
                    // A value that fails to parse becomes 0, so that line never matches a positive
                    // contextLength.
                    decimal val = Devmasters.ParseText.ToDecimal(sm) ?? 0;
                    if (par == "num_ctx"
                        && Convert.ToInt64(val) == contextLength)
                        ctxOk = true;
                }

                // Any option other than No or IfWrong skips this early return and rebuilds the
                // model even when its context is correct; a wrong context also falls through, even
                // with No.
                if (ctxOk && (recreate == RecreateModelOption.No || recreate == RecreateModelOption.IfWrong))
                    return true;
            }

            // Reached when the target is absent, its context differs, or a rebuild is forced; an
            // existing target is removed before it is created again.
            if (models.Any(m => m.Name == targetModelname))
            {
                await ollamaClient.DeleteModelAsync(targetModelname, cancellationToken);
            }


            // The parameters store the context size and default temperature in the new model, so
            // later queries get them without sending options.
            CreateModelRequest model = new OllamaSharp.Models.CreateModelRequest()
            {
                Model = targetModelname,
                From = fromModel,
                System = systemMessage ?? "",
                Parameters =
                        new Dictionary<string, object>()
                        {
                            { "num_ctx", contextLength },
                            { "temperature", defaultTemperature }
                        }
            };
            List<CreateModelResponse> output = new List<CreateModelResponse>();

            var res = ollamaClient.CreateModelAsync(model, cancellationToken);
            CreateModelResponse? lastStatus = null;
            // Only status lines that have text are kept and forwarded; the result is true when any
            // of them reads "success".
            await foreach (var response in res)
            {
                lastStatus = response;
                if (!string.IsNullOrEmpty(lastStatus?.Status))
                {
                    output.Add(lastStatus);
                    if (streamReceiver != null)
                        streamReceiver(lastStatus.Status);
                }


            }
            return output.Any(m => m.Status == "success");
        }

        /// <summary>
        /// Reports progress only for responses with a positive Total; Percent arrives on a 0 to 100
        /// scale and is passed on as a fraction, so 42.5 becomes 0.425.
        /// </summary>
        async public override Task<bool> PullModelAsync(string modelname, Action<PullModelProgress>? progressStream = null,
            CancellationToken cancellationToken = default)
        {
            var res = ollamaClient.PullModelAsync(modelname, cancellationToken);
            PullModelResponse? lastStatus = null;
            await foreach (var response in res)
            {
                lastStatus = response;
                if (lastStatus?.Total > 0)
                {
                    if (progressStream != null)
                        progressStream(new PullModelProgress()
                        {
                            Model = modelname,
                            Text = lastStatus?.Status,
                            Percent = Convert.ToDecimal(lastStatus.Percent / 100.0)
                        });
                }
            }
            // Returns true when the last response has status "success" or its Total equals 100.
            return (lastStatus?.Total > 0 && lastStatus?.Total == 100) || lastStatus?.Status == "success";
        }



        /// <summary>
        /// Writes any overrides into query before the request is built. Sets options.streamed from
        /// whether a receiver exists. Falls back to the model's context length for NumCtx when the
        /// caller gave none.
        /// </summary>
        async Task<string> _makeQueryStreamedAsync(LLMQuery query, Options? options,
            Action<string> streamReceiver,
            float? temperatureOverride = null, string? systemMessageOverride = null,
            CancellationToken cancellationToken = default)
        {
            options = options ?? new Options();
            options.streamed = streamReceiver != null;
            options.NumCtx = options.NumCtx ?? query.ModelQuerySpecific.ContextLenght;

            if (temperatureOverride != null)
                query.Temperature = temperatureOverride;
            if (systemMessageOverride != null)
                query.System = systemMessageOverride;


            StringBuilder fullRecievedResponse = new StringBuilder();
            StringBuilder lineBuffer = new StringBuilder();
            List<string> lastLines = new List<string>();
            int repeatCount = 0;

            var request = ToOlamaReq(query, options);
            // Always streams, even for QueryAsync, so the repeat and time checks can run chunk by
            // chunk.
            request.Stream = true;
            
            
            

            logger.Debug("Calling Completions.GenerateCompletion");
            logger.Verbose("Calling Completions.GenerateCompletion with {@request}", request);

            
            var res = ollamaClient.GenerateAsync(request, cancellationToken);
            // The clock starts at the first received chunk, so the wait for the first token does
            // not count against MaxQueryElapsedTime.
            DateTime start = DateTime.MinValue;
            await foreach (var response in res)
            {
                if (start == DateTime.MinValue)
                    start = DateTime.Now;
                if (streamReceiver != null)
                    streamReceiver(response.Response);

                fullRecievedResponse.Append(response.Response);
                lineBuffer.Append(response.Response);

                // A line is judged only when a chunk contains a line break; the buffer holds
                // everything since the previous break, with tabs and breaks turned into spaces for
                // comparison.
                if (response.Response?.Contains("\n") == true
                    || response.Response?.Contains("\r") == true
                    )
                {
                    string tLog = lineBuffer.ToString()
                        .Replace("\r", " ")
                        .Replace("\n", " ")
                        .Replace("\t", " ");
                    if (!string.IsNullOrWhiteSpace(tLog))
                    {
                        logger.Verbose("Received response chunk {response}", tLog);


                        // A line counts as a repeat only when it has at least one word and equals
                        // any earlier line, not just the previous one. repeatCount never resets,
                        // so with a threshold of 10 the tenth repeat overall ends the stream.
                        var words = Regex.Matches(tLog, @"\b\w+\b");
                        if (words.Count > 0 && lastLines.Any(m => m == tLog))
                        {
                            repeatCount++;
                            logger.Information("This is {count}th repeated line: {line}", repeatCount, tLog);
                        }
                        else
                            lastLines.Add(tLog);
                    }

                    lineBuffer.Clear();
                    if (repeatCount >= this.RepeatedAnswersThreashold)
                    {
                        logger.Warning("Repeated line count {count} trigger reached: {line}. Stopping asking of LLM", repeatCount, tLog);
                        break;
                    }
                            

                }

                // Checked after every chunk; with the default three minutes, a reply still
                // streaming 3:01 after its first chunk is cut off and the text received so far is
                // returned.
                if (DateTime.Now - start > MaxQueryElapsedTime)
                {
                    logger.Warning("LLM response took more than {elapsed:N0} sec. Canceling", (DateTime.Now - start).TotalSeconds);
                    break;
                }
            }
            string result = fullRecievedResponse.ToString();
            logger.Debug("Received full response {response}", result);
            // Reasoning text is stripped only when the model is marked as reasoning, has a removal
            // regex, and the query asks for removal.
            if (query.ModelQuerySpecific.Reasoning
                && !string.IsNullOrEmpty(query.ModelQuerySpecific.RemoveReasoningRegex)
                && query.RemoveReasoningFromResult
                )
                result = Util.RemoveReasoningFromResult(result, query.ModelQuerySpecific.RemoveReasoningRegex);
            return result;

        }
    }


}
