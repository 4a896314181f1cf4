/*
 * A JSON summary: its items, each with a title (titulek) and a summary (shrnuti), in the shape
 * that Summarization.SummaryJsonFormat describes and the SummaryToJson prompt asks for.
 */
namespace TorlaTia.Entities.AI;

public class SumarizaceJSON
{
    public class Item : TorlaTia.AI.LLM.Summarization.Sumarizace
    {
    }

    /// <summary>
    /// The model's answer: {"sumarizace":[{"titulek":"…","shrnuti":"…"}]}.
    /// </summary>
    public class FormatedResult
    {
        public Item[] sumarizace { get; set; }

        public static FormatedResult Sample()
        {
            return new FormatedResult() { sumarizace = new[] { new Item() { titulek = "", shrnuti = "" } } };
        }
    }

    public SumarizaceJSON(List<Item> items)
    {
        sumarizace = (items ?? new List<Item>()).ToArray();
    }

    public Item[] sumarizace { get; set; }

    /// <summary>
    /// One bullet per item, "- titulek: shrnuti", ending with a full stop when asked.
    /// </summary>
    public string ToPlainText(string separator = "\n", bool addEndOfBullet = false)
    {
        return string.Join(separator, sumarizace.Select(i =>
        {
            string bullet = $"- {i.titulek}: {i.shrnuti}".TrimEnd();
            return addEndOfBullet && !bullet.EndsWith('.') ? bullet + "." : bullet;
        }));
    }

    /// <summary>
    /// The items of the answer, or null when the answer is not that JSON.
    /// </summary>
    public static List<Item>? ParseJsonResult(string text)
    {
        return TorlaTia.AI.LLM.Util.DeserializeJsonWithSimpleFix<FormatedResult>(text ?? "")?.sumarizace?.ToList();
    }
}
