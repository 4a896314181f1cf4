/*
 * One question for a language model: the prompt, the system text, the model and its sampling
 * settings. Templates builds the questions that the summaries, the party search, the JSON repair
 * and the language detection ask; each prompt says exactly what form the answer takes.
 */
using Newtonsoft.Json;

using TorlaTia.AI.LLM.Models;
using TorlaTia.Entities.AI;

using static TorlaTia.AI.LLM.SummarizationInMindMap;

namespace TorlaTia.AI.LLM;

public class LLMQuery
{
    public string Query { get; set; } = "";
    public string System { get; set; } = "";
    public float? Temperature { get; set; }
    /// <summary>
    /// Handed to Ollama's format: "json" for the JSON templates, null for free text.
    /// </summary>
    public object? ResponseFormat { get; set; }
    public Model ModelQuerySpecific { get; set; } = Model.Default;
    /// <summary>
    /// The clients strip a reasoning model's thinking from the answer only when this is set.
    /// </summary>
    public bool RemoveReasoningFromResult { get; set; }

    public enum Languages
    {
        Czech,
        Slovak,
        English,
        German,
    }

    public static class Templates
    {
        const string SystemText = "You are a careful assistant that analyses Czech documents and answers exactly in the requested form.";

        static LLMQuery Create(string query, Model model, float? temperature, object? format = null)
        {
            return new LLMQuery() { System = SystemText, Query = query, ModelQuerySpecific = model, Temperature = temperature, ResponseFormat = format };
        }

        public static LLMQuery Summary(string text, int numOfBullets, Model model, Languages lang, float? temperature)
        {
            return Create($"Summarize the text below in at most {numOfBullets} bullet points, in {lang}. "
                + $"Answer with the bullet points only, one per line, each starting with \"- \".\n\nText:\n{text}", model, temperature);
        }

        public static LLMQuery SummaryToJson(string text, int numOfBullets, Model model, Languages lang, float? temperature)
        {
            return Create($"Summarize the text below in at most {numOfBullets} bullet points, in {lang}. "
                + "Answer with JSON only, in this form, one item per bullet point with its title and summary: "
                + $"{JsonConvert.SerializeObject(SumarizaceJSON.FormatedResult.Sample())}\n\nText:\n{text}", model, temperature, "json");
        }

        public static LLMQuery SummaryInMindMap(string text, SummarizationInMindMapOptions.ContentTypeEnum contentType, Model model, Languages lang, float? temperature)
        {
            string branches = contentType == SummarizationInMindMapOptions.ContentTypeEnum.Contract
                ? "The root is the contract; its branches are the contract parties, the subject, the price, the dates and the sanctions."
                : "The root is the main topic of the text; its branches are the themes of the text with their key points.";
            return Create($"Make a mind map of the text below as a nested bullet list, in {lang}. {branches} "
                + $"Answer with the list only, each level indented by two spaces, each line starting with \"- \".\n\nText:\n{text}", model, temperature);
        }

        public static LLMQuery ContractPartiesJson(string text, Model model, float? temperature)
        {
            return Create("Find the parties of the contract below: the buyer (zadavatel) and the suppliers (dodavatel), "
                + "each with its name (název), company ID (IČO or IČ) and VAT ID (DIČ). "
                + $"Answer with JSON only, in this form: {JsonConvert.SerializeObject(ContractParties.Parsed.Sample())}\n\nContract:\n{text}", model, temperature, "json");
        }

        public static LLMQuery FixJson<T>(T sample, string brokenJson, Model model, float? temperature)
        {
            return Create($"Rewrite the text below as valid JSON shaped like this sample: {JsonConvert.SerializeObject(sample)}\n"
                + $"Answer with the JSON only.\n\nText:\n{brokenJson}", model, temperature, "json");
        }

        /// <summary>
        /// With removeReasoning, a reasoning model's thinking is stripped, so the answer is the
        /// code alone.
        /// </summary>
        public static LLMQuery GetISO639Language(string text, bool removeReasoning)
        {
            var query = Create("Which language is the text below written in? "
                + $"Answer with its ISO 639-1 code alone, two lower-case letters such as cs or en.\n\nText:\n{text}", Model.Default, null);
            query.RemoveReasoningFromResult = removeReasoning;
            return query;
        }
    }
}
