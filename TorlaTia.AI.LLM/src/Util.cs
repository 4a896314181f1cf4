/*
 * Holds text and token helpers shared by the summarizers. It splits text into overlapping word
 * windows and removes reasoning blocks from model output with a regex. It parses JSON with a
 * library repair step, and with one model-assisted repair as a last step. It counts and truncates
 * tokens with lazily created Tiktoken encoders, or with a plain whitespace split when the simple
 * algorithm is chosen. It also packs contract sections into size-limited parts and copies matching
 * public properties between objects.
 */
using Force.DeepCloner;

using TorlaTia.AI.LLM.Clients;
using TorlaTia.Entities.AI;

using JsonRepairSharp;

using JsonSchema = Json.Schema.JsonSchema;
using JsonSchemaBuilder = Json.Schema.JsonSchemaBuilder;

using Newtonsoft.Json;

using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

using Tiktoken;
using Tiktoken.Encodings;

namespace TorlaTia.AI.LLM;



public static class Util
{
    private static readonly Serilog.ILogger _logger = Serilog.Log.ForContext(typeof(Util));
    /// <summary>
    /// For example, windowSize 8192 with overlap 0.1 gives an overlap of 819, because the cast
    /// truncates 819.2, and a step of 7373. For 20000 words, windows start at 0, 7373 and 14746,
    /// and the last one ends at 20000 and stops the loop. An empty string still yields one empty
    /// window, because Split returns one empty element.
    /// </summary>
    public static IEnumerable<string> SplitIntoContextWindows(string text, long windowSize, double overlapPercentage = 0.1)
    {
        // Simplified tokenization (for demonstration purposes, we'll split by whitespace)
        var tokens = SimpleTokenize(text);

        var windows = new List<string>();
        long overlapSize = (int)(windowSize * overlapPercentage);
        long step = windowSize - overlapSize;

        for (long i = 0; i < tokens.Count(); i += step)
        {
            long end = Math.Min(i + windowSize, tokens.Count());
            var window = tokens.GetRange((int)i, (int)(end - i));
            windows.Add(DetokenizeSimpleTokenized(window));

            // Stops once a window reaches the end, so the final stretch is not repeated in an
            // extra window made only of overlap.
            if (end == tokens.Count)
                break;
        }

        return windows.ToArray();
    }


    /// <summary>
    /// With Singleline, the dot also matches newlines, so a pattern such as the models' lazy
    /// think-tag regex removes each multi-line block.
    /// </summary>
    public static string RemoveReasoningFromResult(string text, string removeReasoningRegex)
    {
        return System.Text.RegularExpressions.Regex.Replace(text, removeReasoningRegex, "", System.Text.RegularExpressions.RegexOptions.Singleline);

    }

    // Strongly typed result
    public static T DeserializeJsonWithSimpleFix<T>(string json)
    {
        // When both attempts fail, the method returns default(T), which is null for reference
        // types. No exception reaches the caller.
        T res = default;
        try
        {
            res = JsonConvert.DeserializeObject<T>(json);
        }
        catch (Exception)
        {
            try
            {
                // The second attempt runs only after the first deserialization throws, and uses
                // the JsonRepairSharp repaired text.
                string repairedJson = JsonRepairSharp.JsonRepair.RepairJson(json);
                res = JsonConvert.DeserializeObject<T>(repairedJson);
            }
            catch (Exception e)
            {
                _logger.Debug(e, "{method} DeserializeJson from {json} for {type} unsuccessfull.", nameof(DeserializeJsonWithSimpleFix), json, typeof(T).FullName);
            }
        }

        return res;
    }

    // Strongly typed result
    public static async Task<T> DeserializeJsonWithAIFixAsync<T>(
        string jsonToFix,
        T sample,
        BaseClient<CoreOptions> client,
        TorlaTia.AI.LLM.Models.Model? model = null,
        float? temperature = null,
        CancellationToken cancellationToken = default)
    {
        T res = DeserializeJsonWithSimpleFix<T>(jsonToFix);
        // A result equal to default(T) counts as failure, so a value type whose default is valid,
        // such as 0, also triggers the model repair.
        if (EqualityComparer<T>.Default.Equals(res, default(T)))
        {
            model = model ?? LLM.Models.Model.Default;
            var query = LLMQuery.Templates.FixJson(sample, jsonToFix, model, temperature);
            // The model's reply goes through the same simple repair; a failure here is logged, and
            // default(T) is returned.
            string aiFixJsonResponse = await client.QueryAsync(query, cancellationToken: cancellationToken);

            res = DeserializeJsonWithSimpleFix<T>(aiFixJsonResponse);

            if (EqualityComparer<T>.Default.Equals(res, default(T)))
            {
                _logger.Warning("{method} DeserializeJsonWithAIFixAsync from {json}, AI fixed into {aiFixedJson} for {type} unsuccessfull.", nameof(DeserializeJsonWithSimpleFix), jsonToFix, aiFixJsonResponse, typeof(T).FullName);
            }


        }

        return res;
    }

    /// <summary>
    /// Each encoder is built only on first use through Lazy, and then shared by all later calls.
    /// </summary>
    private static Lazy<Tiktoken.Encoder> Enc_Cl100KBase =
        new(() => new Tiktoken.Encoder(new Cl100KBase()));
    private static Lazy<Tiktoken.Encoder> Enc_P50KEdit =
        new(() => new Tiktoken.Encoder(new P50KEdit()));
    private static Lazy<Tiktoken.Encoder> Enc_P50KBase =
        new(() => new Tiktoken.Encoder(new P50KBase()));
    private static Lazy<Tiktoken.Encoder> Enc_O200KBase =
        new(() => new Tiktoken.Encoder(new O200KBase()));

    public enum TokenizeAlgorithm
    {
        Default,
        gpt_4o,

        GoogleVertex,
        tiktoken,
        simple,


        Cl100kBase,
        gpt_4,

        gpt_3_5_turbo,
        P50kBase,
        P50kEdit,

    }

    public static string TruncateTextByTokens(string text, int maxTokens, TokenizeAlgorithm alg = TokenizeAlgorithm.Default)
    {
        Tiktoken.Encoder enc = TiktokenEncoder(alg);
        var count = TokenCount(text, alg);

        // With the simple algorithm, text is cut on spaces and tabs with empty entries dropped. It
        // is rejoined with single spaces, so truncated text loses its original spacing. Text
        // within the limit comes back unchanged.
        if (enc == null)
        {
            if (count > maxTokens)
            {
                var tokens = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length > maxTokens)
                    return string.Join(" ", tokens.Take(maxTokens));
            }
            return text;
        }

        // With an encoder, the first maxTokens token ids are decoded back into text.
        var encoded = enc.Encode(text).ToList();
        if (encoded.Count() > maxTokens)
        {
            encoded = encoded.GetRange(0, maxTokens);
        }
        return enc.Decode(encoded);
    }

    public static long TokenCount(string text)
    {
        return TokenCount(text, TokenizeAlgorithm.Default);
    }
    public static long TokenCount(string text, TokenizeAlgorithm alg)
    {
        Tiktoken.Encoder enc = TiktokenEncoder(alg);
        if (enc == null)
            return SimpleTokenize(text).Count;

        return enc.CountTokens(text);
    }

    public static Tiktoken.Encoder? TiktokenEncoder(TokenizeAlgorithm alg)
    {
        // Values with no case of their own, such as tiktoken, fall through to the O200K encoder.
        return alg switch
        {
            TokenizeAlgorithm.simple => null,
            TokenizeAlgorithm.GoogleVertex => Enc_Cl100KBase.Value,//https://cloud.google.com/vertex-ai/docs/predictions/get-token-count
            TokenizeAlgorithm.Cl100kBase => Enc_Cl100KBase.Value,
            TokenizeAlgorithm.gpt_4 => Enc_Cl100KBase.Value,
            TokenizeAlgorithm.gpt_3_5_turbo => Enc_Cl100KBase.Value,
            TokenizeAlgorithm.P50kBase => Enc_P50KBase.Value,
            TokenizeAlgorithm.P50kEdit => Enc_P50KEdit.Value,
            TokenizeAlgorithm.Default => Enc_O200KBase.Value,
            TokenizeAlgorithm.gpt_4o => Enc_O200KBase.Value,
            _ => Enc_O200KBase.Value
        };
    }
    public static List<string> SimpleTokenize(string text)
    {
        return text.Split(new[] { ' ', '\t' }).ToList();
    }
    public static string DetokenizeSimpleTokenized(IEnumerable<string> tokens)
    {
        return string.Join(' ', tokens);
    }


    /// <summary>
    /// Sections are merged until the text reaches 60 percent of maxTokenLength, or the next section
    /// would reach the limit. For example, with a limit of 1000, sections of 300, 250 and 500
    /// tokens give the parts 300+250 and then 500. The last section always flushes. One section
    /// larger than the limit is emitted whole.
    /// </summary>
    public static string[] ToParts(this
        TorlaTia.MLUtil.Splitter.SplitSmlouva smlSplit,
        long maxTokenLength
        )
    {
        List<string> res = new();
        StringBuilder sbc = new();
        for (int i = 0; i < smlSplit.Sections.Count; i++)
        {
            var sm = smlSplit.Sections[i];
            sbc.AppendLine(sm.ToText());
            // Counts the whole accumulated text each time, including the line breaks added by
            // AppendLine, using the default encoder.
            var currTknsLength = Util.TokenCount(sbc.ToString());
            if (currTknsLength < maxTokenLength * 0.6m && i < smlSplit.Sections.Count - 1)
            {
                var nextTokensLength = Util.TokenCount(smlSplit.Sections[i + 1].ToText());
                if (nextTokensLength + currTknsLength < maxTokenLength)
                    continue;

            }

            res.Add(sbc.ToString());
            sbc.Clear();
        }

        return res.ToArray();
    }

    /// <summary>
    /// The contents of the request's user messages, joined by line breaks.
    /// </summary>
    public static string ToUserPrompt(this OllamaSharp.Models.Chat.ChatRequest request)
    {
        return JoinMessages(request, OllamaSharp.Models.Chat.ChatRole.User);
    }

    /// <summary>
    /// The contents of the request's system messages, joined by line breaks.
    /// </summary>
    public static string ToSystemMessage(this OllamaSharp.Models.Chat.ChatRequest request)
    {
        return JoinMessages(request, OllamaSharp.Models.Chat.ChatRole.System);
    }

    static string JoinMessages(OllamaSharp.Models.Chat.ChatRequest request, OllamaSharp.Models.Chat.ChatRole role)
    {
        return string.Join("\n", (request.Messages ?? []).Where(m => m.Role == role).Select(m => m.Content));
    }

    public static void CopyObjectProperties(object source, object destination)
    {
        if (source == null || destination == null)
        {
            throw new ArgumentNullException("Source or/and Destination Objects are null");
        }

        var srcType = source.GetType();
        var destType = destination.GetType();

        var srcProperties = srcType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        var destProperties = destType.GetProperties(BindingFlags.Instance | BindingFlags.Public);

        foreach (var srcProp in srcProperties)
        {
            foreach (var destProp in destProperties)
            {
                // A property is copied only when the destination has a writable property with the
                // same name and exactly the same type; others are skipped silently.
                if (srcProp.Name == destProp.Name && destProp.CanWrite && destProp.PropertyType == srcProp.PropertyType)
                {
                    destProp.SetValue(destination, srcProp.GetValue(source, null), null);
                    break; // property matched and value copied, exit inner loop
                }
            }
        }
    }


}
